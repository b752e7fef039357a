using System.Collections.Generic;
using System.Linq;
using MelraNo.Cloud.Auth;
using MelraNo.Core.Players;
using MelraNo.Core.Sync;

namespace MelraNo.Cloud.Sync;

/// <summary>
/// Sync tra il DB locale e il backend: push dei delta locali, pull dei contatori degli altri
/// device, note e bankroll. Fail-soft: un errore di sync diventa un <see cref="SyncRunResult"/>
/// e un ciclo saltato non distrugge nulla. Il token passa da
/// <see cref="AuthService.GetValidAccessTokenAsync"/>.
/// </summary>
public sealed class SyncService
{
    private readonly ISyncClient _client;
    private readonly ISyncSnapshotSource _source;
    private readonly ISyncSnapshotSink _sink;
    private readonly AuthService _auth;
    private readonly StatsRebuildStatus _rebuild;
    private readonly Func<string> _newEventId;

    // Account al cui push i contatori sono stati trattenuti perché una ricostruzione stava
    // girando (null = nessuno in sospeso). Solo in RAM: si azzera a ogni riavvio.
    private string? _deferredFor;

    public SyncService(
        ISyncClient client,
        ISyncSnapshotSource source,
        ISyncSnapshotSink sink,
        AuthService auth,
        StatsRebuildStatus rebuild,
        Func<string>? newEventId = null)
    {
        _client = client;
        _source = source;
        _sink = sink;
        _auth = auth;
        _rebuild = rebuild;
        // A fresh GUID for each payload unless the caller supplies its own generator.
        _newEventId = newEventId ?? (() => Guid.NewGuid().ToString());
    }

    /// <summary>
    /// vero mentre l'ultimo push dell'account corrente ha trattenuto i contatori
    /// (ricostruzione in corso).
    /// </summary>
    public bool CountersDeferred => _deferredFor != null && _deferredFor == _auth.Current?.UserId;

    /// <summary>
    /// Push dei delta locali, delle note e del bankroll. Un solo ciclo alla volta tra push e pull.
    /// </summary>
    public async Task<SyncRunResult> PushAsync(string deviceId, CancellationToken ct = default)
    {
        // The wait sits outside the try, so a cancelled wait never releases a slot it did not
        // take.
        await _gate.WaitAsync(ct);
        try { return await PushOnceAsync(deviceId, ct); }
        finally { _gate.Release(); }
    }

    private async Task<SyncRunResult> PushOnceAsync(string deviceId, CancellationToken ct)
    {
        var token = await _auth.GetValidAccessTokenAsync(ct);
        var userId = _auth.Current?.UserId;
        if (token == null || userId == null) return new SyncRunResult.NoSession();

        try
        {
            var platforms = await _client.GetPlatformMapAsync(token, ct);

            // Il device va registrato sull'account prima di inviare qualunque delta.
            await _client.EnsureDeviceAsync(token, deviceId, userId, ct);

            int counters = 0, accepted = 0;
            // While a rebuild runs, counters are skipped but notes and bankroll are still pushed,
            // and the result is Ok with zero counters and zero accepted.
            if (_rebuild.InProgress)
            {
                // Contatori trattenuti finché la ricostruzione delle statistiche è in corso.
                _deferredFor = userId;
            }
            else
            {
                foreach (var (key, players) in _source.ReadCounterContexts())
                {
                    var from = await _client.ResolveContextIdAsync(token, key.Hash, ct);
                    // With no context id on the backend the baseline is empty, so every local
                    // counter counts as a delta.
                    var baseline = from == null
                        ? (IReadOnlyList<SyncPlayer>)Array.Empty<SyncPlayer>()
                        : SyncDelta.ReshapeBaseline(
                            await _client.PullBaselineAsync(token, deviceId, from, ct),
                            platforms);
                    var deltas = SyncDelta.ComputeDeltas(players, baseline);

                    if (deltas.Count > 0)
                    {
                        var payload = SyncDelta.BuildPayload(_newEventId(), deviceId, key, deltas);
                        switch (await _client.PushDeltasAsync(token, payload, ct))
                        {
                            case SyncPushResult.Applied a: counters += a.Counters; accepted++; break;
                            // Counts as accepted but adds no counters, since the backend reports
                            // none for it.
                            case SyncPushResult.AlreadyApplied: accepted++; break; // già applicato: conta come accettato
                            // Returning here skips the remaining contexts, the notes and the
                            // bankroll; contexts already pushed in this loop stay applied on the
                            // backend.
                            case SyncPushResult.DeviceNotActive: return new SyncRunResult.DeviceNotActive();
                            case SyncPushResult.Failure f: return new SyncRunResult.Failure(f.Code, f.Message);
                        }
                    }
                }

                // Reached only when every context was pushed without an early return, so a
                // DeviceNotActive or Failure leaves any earlier deferral in place.
                _deferredFor = null;
            }

            // Le note viaggiano per l'account, non per context; quelle dell'hero restano locali.
            var noteHeroKeys = _source.ReadHeroPlayerKeys();
            // The key is "PlatformCode|NicknameNorm" and has to match the format returned by
            // ReadHeroPlayerKeys, otherwise hero notes would leave the device.
            var notes = _source.ReadLocalNotes().Where(p => !noteHeroKeys.Contains(
                p.PlatformCode + "|" + p.NicknameNorm)).ToList();
            await _client.PushNotesAsync(token, userId, notes, platforms, ct);

            // Movimenti e snapshot del bankroll viaggiano per utente come le note.
            await _client.PushBankrollAsync(
                token, userId, _source.ReadBankrollMovements(), _source.ReadBankrollSnapshots(), ct);

            return new SyncRunResult.Ok(counters, accepted);
        }
        catch (SyncException ex)
        {
            return new SyncRunResult.Failure(ex.Code, ex.Message);
        }
    }

    // Una sola sync alla volta tra push e pull.
    private readonly SemaphoreSlim _gate = new(1, 1);

    /// <summary>
    /// Rivendica questo device come attivo per l'account.
    /// </summary>
    public async Task<CloudResult> ClaimActiveDeviceAsync(
        string deviceId, CancellationToken ct = default)
    {
        // This call does not take the gate, so it can run alongside a push or a pull.
        var token = await _auth.GetValidAccessTokenAsync(ct);
        if (token == null)
            return new CloudResult.Failure("no_session", "Sessione non valida: accedi di nuovo.");
        return await _client.ClaimActiveDeviceAsync(token, deviceId, ct);
    }

    public async Task<SyncRunResult> PullAsync(string deviceId, CancellationToken ct = default)
    {
        await _gate.WaitAsync(ct);
        try { return await PullOnceAsync(deviceId, ct); }
        finally { _gate.Release(); }
    }

    private async Task<SyncRunResult> PullOnceAsync(string deviceId, CancellationToken ct)
    {
        var token = await _auth.GetValidAccessTokenAsync(ct);
        if (token == null) return new SyncRunResult.NoSession();

        try
        {
            var platforms = await _client.GetPlatformMapAsync(token, ct);

            // Gli hero dell'account non vengono sovrascritti dal pull.
            var heroKeys = _source.ReadHeroPlayerKeys();

            var merged = new List<SyncContextSnapshot>();
            int counters = 0;

            var contexts = await _client.ListContextsAsync(token, ct);
            foreach (var context in contexts)
            {
                // A context whose JSON does not parse, or whose hash differs from the parsed key,
                // is skipped rather than failing the whole pull.
                if (!ContextKey.TryParse(context.Json, out var incomingKey) || incomingKey.Hash != context.Hash)
                    continue;

                var opponents = await _client.PullTotalAsync(token, context.Id, ct);
                var reference = SyncDelta.ReshapeBaseline(opponents, platforms);
                var baseline = SyncDelta.ReshapeBaseline(
                    await _client.PullBaselineAsync(token, deviceId, context.Id, ct), platforms);
                var entering = SyncDelta.ComputeExternal(reference, baseline);
                if (entering.Count > 0)
                {
                    merged.Add(new SyncContextSnapshot(incomingKey, entering));
                    // This adds the number of counter entries per player, not their values.
                    counters += entering.Sum(p => p.Counters.Count);
                }
            }

            // Only Total contexts feed the opponents, hero keys are excluded, and on a duplicate
            // key the first occurrence wins, compared ordinally.
            _sink.UpsertCloudOpponents(merged
                .Where(c => c.Key.Owner == ContextOwner.Total)
                .SelectMany(c => c.Players)
                .Where(p => !heroKeys.Contains(SyncDelta.Key(p)))
                .DistinctBy(SyncDelta.Key, StringComparer.Ordinal)
                .ToList());
            // Receives every merged context whatever its owner; contexts with nothing entering
            // never reach the list.
            _sink.ReplaceExternal(merged);

            var notes = await _client.PullNotesAsync(token, platforms, ct);
            _sink.ApplyCloudNotes(notes.Where(p => !heroKeys.Contains(
                p.PlatformCode + "|" + p.NicknameNorm)).ToList());

            // Bankroll per ultimo: si applica in locale ciò che manca e si ripubblica ciò che
            // manca sul cloud.
            var (remote, remoteSnapshots) = await _client.PullBankrollAsync(token, ct);
            // Movements and snapshots are planned separately, and local changes are applied before
            // anything missing is pushed back.
            var bankroll = MelraNo.Core.Sync.BankrollMerge.Plan(
                _source.ReadBankrollMovements(), remote);
            var bankrollSnapshots = MelraNo.Core.Sync.BankrollMerge.Plan(
                _source.ReadBankrollSnapshots(), remoteSnapshots);
            _sink.ApplyCloudBankroll(bankroll.ToApplyLocally, bankrollSnapshots.ToApplyLocally);
            if (bankroll.ToPush.Count > 0 || bankrollSnapshots.ToPush.Count > 0)
            {
                // A pull needs only a token, so when no user is known the re-push of missing
                // bankroll entries is silently skipped.
                var pushUserId = _auth.Current?.UserId;
                if (pushUserId != null)
                    await _client.PushBankrollAsync(
                        token, pushUserId, bankroll.ToPush, bankrollSnapshots.ToPush, ct);
            }

            // Here the second value counts contexts with incoming data, whereas in a push it
            // counts accepted payloads.
            return new SyncRunResult.Ok(counters, merged.Count);
        }
        catch (SyncException ex)
        {
            return new SyncRunResult.Failure(ex.Code, ex.Message);
        }
    }

    /// <summary>
    /// Nickname dell'account sulle piattaforme; null senza sessione o con un errore di sync.
    /// </summary>
    public async Task<IReadOnlyDictionary<string, string>?> PullAccountNicknamesAsync(
        CancellationToken ct = default)
    {
        var token = await _auth.GetValidAccessTokenAsync(ct);
        if (token == null) return null;
        try
        {
            var platforms = await _client.GetPlatformMapAsync(token, ct);
            // Null on SyncException; other exceptions still propagate.
            return await _client.PullHeroNicknamesAsync(token, platforms, ct);
        }
        catch (SyncException) { return null; }
    }
}
