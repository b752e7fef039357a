using MelraNo.Cloud.Sync;

namespace MelraNo.Ui.Services;

/// <summary>
/// Lets the pages nudge the cloud-sync orchestrator without the Ui project depending on the host
/// project where it lives. Hosts without cloud sync register none, so pages must allow for its absence.
/// </summary>
public interface ICloudSyncCoordinator
{
    /// <summary>Runs one cloud-sync pass now.</summary>
    Task<SyncCycleResult> ForceSyncAsync(CancellationToken ct = default);
}
