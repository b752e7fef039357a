using MelraNo.Core.Diagnostics;
using MelraNo.Core.Parsing;

namespace MelraNo.Ui.Services;

/// <summary>
/// Parser alerts: a tagged activity-log line with the platform, source and app version, so the
/// support log of the "bug" category carries what the parser could not read.
/// </summary>
public sealed class ParserHealthAlert(IActivityLog log)
{
    public void Raise(ParserHealthVerdict verdict, string? platform, int handsRead, int blocksUnreadable, int blocksUnrecognized,
        string source, string version) =>
        Write(verdict == ParserHealthVerdict.Critical,
            $"{verdict} {platform ?? "-"}: {handsRead} lette, {blocksUnreadable} illeggibili, {blocksUnrecognized} non riconosciute", source, version);

    public void RaiseUnsupportedVariant(string platform, int blocks, string source, string version) =>
        Write(false, $"variante non supportata {platform}: {blocks} blocchi", source, version);

    public void RaiseUnclaimed(string platform, string source, string version) =>
        Write(false, $"hand history non letta {platform}", source, version);

    private void Write(bool error, string what, string source, string version)
    {
        var line = $"[parser-alert] {what} (fonte {source}, versione {version})";
        if (error) log.Error(line); else log.Warn(line);
    }
}
