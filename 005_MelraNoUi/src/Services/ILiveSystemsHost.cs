using MelraNo.Core.Overlay;
using MelraNo.Data;

namespace MelraNo.Ui.Services;

/// <summary>
/// The host systems the unified Session page controls, consumed by the shared Blazor UI in
/// <b>Ui</b> without that project referencing the host project. Session must allow for no
/// implementation being registered.
/// </summary>
public interface ILiveSystemsHost
{
    /// <summary>The overlay-window orchestrator; its state drives the Session page's overlay tab.</summary>
    OverlayManager Overlay { get; }

    /// <summary>The in-UI Session pipeline.</summary>
    LiveSessionService LiveSession { get; }

    /// <summary>The hand-history folder watcher status, or <c>null</c> when there is none.</summary>
    HhWatchStatus? HhWatch { get; }

    /// <summary>Display names of clients that are not saving hand histories.</summary>
    IReadOnlyList<string> ClientsNotSaving { get; }

    /// <summary>True once the trial hand cap has been consumed.</summary>
    bool TrialCapReached { get; }

    /// <summary>Reapplies the configured hand-history folders to the watcher.</summary>
    void ReloadHhFolders();
}
