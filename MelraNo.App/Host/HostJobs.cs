using MelraNo.Cloud.Access;
using MelraNo.Cloud.Auth;
using MelraNo.Cloud.Subscriptions;
using MelraNo.Cloud.Sync;
using MelraNo.Core.Diagnostics;
using LogLevel = MelraNo.Core.Diagnostics.LogLevel;
using MelraNo.Core.Overlay;
using MelraNo.Core.Tracking;
using MelraNo.Core.Updates;
using MelraNo.Data;
using MelraNo.Stubs.Desktop;
using MelraNo.Ui.Services;

namespace MelraNo.App.Host;

/// <summary>
/// What the host runs by itself (the HH folder watcher and the stats rebuild are started by the Data
/// part on every account switch): the live table tracking from the window source into the seating and
/// the HUD (only while an account is signed in and the tracker paywall is open), the sync at sign-in and
/// the push at exit, and the periodic server-contact and version check.
/// </summary>
public sealed class HostJobs(IServiceProvider sp, LiveTableSet tables, AuthService auth, AccountStore store, DeviceInfo device,
    EntitlementService entitlements, SyncOrchestrator sync, ServerContactWatchdog watchdog, ClientVersionService versions, ClientOutdatedSignal outdated,
    AppConfig config, IActivityLogReader logReader, IActivityLog log, string dataDirectory) : IHostedService
{
    private readonly CancellationTokenSource _stop = new();
    /// <summary>The one sequence of the live tracking: window polls, watcher imports and HUD settings never overlap.</summary>
    private readonly object _live = new();
    private JsonWindowSource? _windows;
    private bool _signedIn;
    private int _fetching;

    public Task StartAsync(CancellationToken ct)
    {
        sp.GetRequiredService<ILanguageService>();
        var overlay = sp.GetRequiredService<OverlayManager>();
        var seating = sp.GetRequiredService<LiveSeatingService>();
        var live = sp.GetRequiredService<LiveSessionService>();
        seating.SeatingChanged += overlay.UpdateSeating;
        // The seat boxes dragged in calibration come on the same sequence (stand-in: {data}/seat-drags.json).
        sp.GetRequiredService<KeptOverlayRenderer>().Start(Path.Combine(dataDirectory, "seat-drags.json"), Post);
        // The hands held for a missing nickname are stored once it is fixed: the board and the HUD read them again.
        sp.GetRequiredService<AccountNicknameService>().Changed += () => Post(() => { live.Refresh(); overlay.RefreshAll(); });
        sp.GetRequiredService<HhFolderWatcher>().Imported += (text, _) => Post(() => seating.OnFileImported(text));
        store.Switched += () =>
        {
            device.DatabasePath = store.UserId is { } id ? AccountStore.PathFor(dataDirectory, id) : null;
            logReader.MinLevel = config.GetLogMinLevel(LogLevel.Info);
            Post(() =>
            {
                overlay.SetStatCodes(config.GetHudStatCodes());
                overlay.SetStatLabels(config.GetHudStatLabels());
            });
        };
        auth.StateChanged += OnAuthChanged;
        entitlements.Changed += OnEntitlementChanged;
        OnEntitlementChanged();
        _ = Task.Run(() => WatchContactAsync(_stop.Token));
        return Task.CompletedTask;
    }

    private void OnAuthChanged()
    {
        var signedIn = auth.IsAuthenticated;
        if (signedIn == _signedIn) return;
        _signedIn = signedIn;
        if (signedIn) _ = Run(() => sync.LoginSyncAsync(device.DeviceId), "sync al login");
    }

    /// <summary>
    /// The tracker paywall as the shell applies it (MainLayout): table windows are read only while an account is
    /// signed in and its entitlement does not have the tracker off; otherwise the open tables close. Every sign-in
    /// and sign-out comes here too (the entitlement is dropped on both). A dropped snapshot of a signed-in account
    /// changes nothing until it is fetched again (the fetch's own announcement finds it under way).
    /// </summary>
    private void OnEntitlementChanged()
    {
        if (entitlements.Current.Known || !auth.IsAuthenticated) SetTracking();
        else if (Interlocked.Exchange(ref _fetching, 1) == 0)
            _ = Run(async () =>
            {
                try
                {
                    await entitlements.GetAsync();
                    SetTracking(fetched: true);
                }
                finally { _fetching = 0; }
            }, "controllo dell'abbonamento");
    }

    /// <summary>Decided under the lock from the snapshot in hand, so announcements on two threads apply in order.</summary>
    private void SetTracking(bool fetched = false) => Post(() =>
    {
        var current = entitlements.Current;
        if (auth.IsAuthenticated && !current.Known && !fetched) return;
        var open = auth.IsAuthenticated && !current.TrackerBlocked;
        if (open == _windows is not null) return;
        if (open)
        {
            JsonWindowSource? source = null;
            // A poll already under way when the tracker closes finds its source replaced and feeds nothing.
            source = new JsonWindowSource(Path.Combine(dataDirectory, "table-windows.json"), tables,
                post: feed => Post(() => { if (_windows == source) feed(); }));
            _windows = source;
            _windows.Start();
        }
        else
        {
            _windows!.Dispose();
            _windows = null;
            tables.Apply([]);
        }
    });

    /// <summary>Probes the server once per watchdog interval and rechecks the version, so an outdated client learns it in the background.</summary>
    private async Task WatchContactAsync(CancellationToken ct)
    {
        using var timer = new PeriodicTimer(ServerContactWatchdog.MinProbeInterval);
        try
        {
            do
            {
                await watchdog.PokeAsync(ct: ct);
                var decision = await versions.CheckAsync(ct);
                if (decision.Verdict == ClientVersionVerdict.Blocked) outdated.Raise(decision.Latest);
            }
            while (await timer.WaitForNextTickAsync(ct));
        }
        catch (OperationCanceledException) { }
    }

    private void Post(Action work)
    {
        lock (_live) work();
    }

    private async Task Run(Func<Task> work, string what)
    {
        try { await work(); }
        catch (Exception e) { log.Error($"Host: {what} non riuscito: {e.Message}"); }
    }

    public async Task StopAsync(CancellationToken ct)
    {
        _stop.Cancel();
        entitlements.Changed -= OnEntitlementChanged;
        Post(() => _windows?.Dispose());
        auth.StateChanged -= OnAuthChanged;
        if (auth.IsAuthenticated) await Run(() => sync.ExitPushAsync(device.DeviceId, ct), "push a chiusura");
    }
}
