using MelraNo.Cloud.Access;
using MelraNo.Core.Access;
using MelraNo.Ui.Services;

namespace MelraNo.App.Host;

/// <summary>The UI's view of the server-contact watchdog: activity pokes it (at most one probe per interval), a verify forces a probe.</summary>
public sealed class ServerContactMonitor : IServerContactMonitor, IDisposable
{
    private readonly ServerContactWatchdog _watchdog;

    public ServerContactMonitor(ServerContactWatchdog watchdog)
    {
        _watchdog = watchdog;
        _watchdog.Changed += OnChanged;
    }

    public ServerContactState State => _watchdog.State;

    public TimeSpan TimeUntilBlock => _watchdog.TimeUntilBlock;

    public event Action? Changed;

    public void NotifyActivity() => _ = _watchdog.PokeAsync();

    public Task<ServerContactState> VerifyNowAsync() => _watchdog.PokeAsync(force: true);

    private void OnChanged() => Changed?.Invoke();

    public void Dispose() => _watchdog.Changed -= OnChanged;
}
