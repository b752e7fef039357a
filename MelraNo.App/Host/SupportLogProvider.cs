using System.Globalization;
using MelraNo.Core.Diagnostics;
using LogLevel = MelraNo.Core.Diagnostics.LogLevel;
using MelraNo.Core.Notifications;
using MelraNo.Ui.Services;

namespace MelraNo.App.Host;

/// <summary>
/// The log attached to a support message: the activity log within the retention window, one line an
/// entry; a crash report keeps only warnings and errors.
/// </summary>
public sealed class SupportLogProvider(IActivityLogReader log, TimeProvider? time = null) : ISupportLogProvider
{
    public string ForCategory(string category)
    {
        var cutoff = SupportLogPolicy.CutoffAt((time ?? TimeProvider.System).GetUtcNow());
        var min = category == "crash" ? LogLevel.Warn : LogLevel.Info;
        return string.Join('\n', log.Snapshot()
            .Where(e => e.Timestamp >= cutoff && e.Level >= min)
            .Select(e => $"{e.Timestamp.ToString("u", CultureInfo.InvariantCulture)} {e.Level} {e.Message}"));
    }
}
