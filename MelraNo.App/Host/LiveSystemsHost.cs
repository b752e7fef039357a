using MelraNo.Cloud.Subscriptions;
using MelraNo.Core.Overlay;
using MelraNo.Core.Subscriptions;
using MelraNo.Data;
using MelraNo.Ui.Services;

namespace MelraNo.App.Host;

/// <summary>The live systems the Session page controls: the HUD overlay, the live session board and the HH folder watcher.</summary>
public sealed class LiveSystemsHost(OverlayManager overlay, LiveSessionService liveSession, HhFolderWatcher watcher,
    HandsRepository hands, EntitlementService entitlements) : ILiveSystemsHost
{
    public OverlayManager Overlay => overlay;

    public LiveSessionService LiveSession => liveSession;

    public HhWatchStatus? HhWatch => new(watcher.Configured, watcher.Watched);

    /// <summary>Nothing on this host detects a poker client that has stopped writing hand histories.</summary>
    public IReadOnlyList<string> ClientsNotSaving => [];

    /// <summary>During the trial, the stored hands have reached the plan's hand cap.</summary>
    public bool TrialCapReached
    {
        get
        {
            var snap = entitlements.Current;
            return snap.State?.IsTrialActive(DateTime.UtcNow) == true && snap.HandCap is { } cap && hands.CountHands() >= cap;
        }
    }

    public void ReloadHhFolders() => watcher.Reload();
}
