using MelraNo.Cloud.Auth;
using MelraNo.Core.Diagnostics;

namespace MelraNo.Cloud.Sync;

/// <summary>
/// Cuce insieme i tre soli punti in cui il cloud fa capolino nel
/// programma: accensione con cloud configurato,
/// chiusura del programma, voce «Sincronizza» del menu. Tutto il resto
/// — ogni operazione utente — è locale e non chiama mai il cloud.
///
/// Le chiamate di questa classe costano tempo di rete e possono
/// fallire: la UI le lancia in <c>Task.Run</c>, mai dal thread radice.
/// </summary>
public sealed class SyncOrchestrator
{
    private readonly SyncService _sync;
    private readonly IActivityLog _log;

    public SyncOrchestrator(SyncService sync, IActivityLog? log = null)
    {
        _sync = sync;
        // With no log given, messages go to NullActivityLog, so the orchestrator never has to
        // check for null.
        _log = log ?? NullActivityLog.Instance;
    }

    /// <summary>
    /// L'accensione con cloud configurato: il <b>claim</b>
    /// dichiara questo computer come device attivo; poi <b>push prima,
    /// pull dopo</b>. Un claim fallito non blocca il resto: si
    /// registra e si prosegue.
    /// </summary>
    public async Task<SyncCycleResult> LoginSyncAsync(
        string deviceId,
        CancellationToken ct = default)
    {
        _log.Info("Sync al login: claim -> push -> pull");
        // The claim result is only logged. A failed claim never stops the push and pull that
        // follow.
        LogClaim(await _sync.ClaimActiveDeviceAsync(deviceId, ct));
        return await PushThenPullAsync(deviceId, ct);
    }

    /// <summary>
    /// Il comando del menu «Sincronizza»: push poi pull.
    /// </summary>
    public Task<SyncCycleResult> ForceSyncAsync(
        string deviceId,
        CancellationToken ct = default)
    {
        _log.Info("Sincronizzazione manuale: push -> pull");
        return PushThenPullAsync(deviceId, ct);
    }

    /// <summary>
    /// Il push alla <b>chiusura</b> del programma.
    /// Il pull non è previsto alla chiusura — flusso a un verso.
    /// </summary>
    public async Task<SyncRunResult> ExitPushAsync(
        string deviceId,
        CancellationToken ct = default)
    {
        _log.Info("Sync a chiusura: push best-effort");
        // At exit only the push runs. The result is logged and returned, and no pull follows, even
        // after success.
        var result = await _sync.PushAsync(deviceId, ct);
        LogRun("Push (chiusura)", result);
        return result;
    }

    /// <summary>
    /// Al termine di una ricostruzione di massa: se i
    /// contatori del cloud sono stati rimandati, li invia con un push;
    /// altrimenti restituisce <c>null</c>.
    /// </summary>
    public async Task<SyncRunResult?> PushDeferredCountersAsync(
        string deviceId,
        CancellationToken ct = default)
    {
        // When nothing was deferred this returns null without any network call. Callers must treat
        // null as "nothing to send", not as a failure.
        if (!_sync.CountersDeferred)
        {
            return null;
        }
        _log.Info("Ricostruzione finita: si inviano i contatori rimandati");
        var result = await _sync.PushAsync(deviceId, ct);
        LogRun("Push (dopo la ricostruzione)", result);
        return result;
    }
    private async Task<SyncCycleResult> PushThenPullAsync(
        string deviceId, CancellationToken ct)
    {
        // The push must finish before the pull starts, so local changes are sent before the server
        // state is fetched.
        var push = await _sync.PushAsync(deviceId, ct);
        LogRun("Push", push);
        // Only Ok lets the pull run. DeviceNotActive, NoSession and Failure all end the cycle
        // here, with Pull left null.
        if (push is not SyncRunResult.Ok)
        {
            // Il pull non parte mai dopo un push fallito.
            return new SyncCycleResult(push, null);
        }
        var pull = await _sync.PullAsync(deviceId, ct);
        LogRun("Pull", pull);
        return new SyncCycleResult(push, pull);
    }

    // I bilanci nel registro attività sono solo numeri: nessuna nick, nessun
    // token, nessun payload.
    private void LogClaim(CloudResult result)
    {
        // Only Ok and Failure are handled. Any other CloudResult case is logged as nothing.
        switch (result)
        {
            case CloudResult.Ok:
                _log.Info("Claim device attivo: ok");
                break;
            case CloudResult.Failure f:
                _log.Warn($"Claim device attivo: non riuscito [{f.Code}]");
                break;
        }
    }

    private void LogRun(string phase, SyncRunResult result)
    {
        // Each outcome maps to its own level: Ok is info, a lost device or session is a warning,
        // and a Failure is an error.
        switch (result)
        {
            case SyncRunResult.Ok ok:
                // Only counts go into the log, in line with the activity-log rule above.
                _log.Info($"{phase}: ok ({ok.Counters} counter, {ok.Contexts} contesti)");
                break;
            case SyncRunResult.DeviceNotActive:
                _log.Warn($"{phase}: device spodestato (device_not_active)");
                break;
            case SyncRunResult.NoSession:
                _log.Warn($"{phase}: nessuna sessione valida");
                break;
            case SyncRunResult.Failure f:
                _log.Error($"{phase}: errore [{f.Code}] {f.Message}");
                break;
        }
    }
}
