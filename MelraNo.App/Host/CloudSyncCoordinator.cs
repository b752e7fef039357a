using MelraNo.Cloud.Sync;
using MelraNo.Ui.Services;

namespace MelraNo.App.Host;

/// <summary>The manual "sync now" of the account page: one push-then-pull pass of the orchestrator for this device.</summary>
public sealed class CloudSyncCoordinator(SyncOrchestrator orchestrator, DeviceInfo device) : ICloudSyncCoordinator
{
    public Task<SyncCycleResult> ForceSyncAsync(CancellationToken ct = default) => orchestrator.ForceSyncAsync(device.DeviceId, ct);
}
