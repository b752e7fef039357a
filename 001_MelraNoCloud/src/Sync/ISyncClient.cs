using System.Net.Http.Json;
using System.Text.Json.Serialization;
using MelraNo.Cloud.Auth;
using MelraNo.Core.Sync;

namespace MelraNo.Cloud.Sync;

/// <summary>
/// The cloud DATA-sync client — what runs against a server the library
/// targets. Errors split by kind exactly like the auth client: transport and malformed
/// responses THROW <see cref="HttpRequestException"/>; 401 and the 4xx are RETURNED as data.
/// Callers (<c>RestUploadOutbox</c>) turn them into outbox dispositions — none of that
/// belongs here.
///
/// GET reads carry Prefer: count=exact; the total is tolerant (a Content-Range that won't
/// parse is simply absent, it never fails the read).
/// </summary>
public interface ISyncClient
{
    /// <summary>The platform catalogue the remap layer keys on — id → code.</summary>
    Task<IReadOnlyDictionary<int, string>> GetPlatformMapAsync(string accessToken, CancellationToken ct = default);

    /// <summary>
    /// The context a (platform, context_hash) resolves to, or null — the existing-wins
    /// claim: a second copy of the same monitoring adopts
    /// the FIRST device's context instead of minting a twin. Absent context, UNAUTHORIZED
    /// or data that won't parse = null (a twin context is recoverable; a failed sync is
    /// not).
    /// </summary>
    Task<string?> ResolveContextIdAsync(string accessToken, string contextHash, CancellationToken ct = default);

    /// <summary>
    /// The account's known contexts — the account-context view's filter once a
    /// session is open.
    /// </summary>
    Task<IReadOnlyList<CloudContext>?> ListContextsAsync(string accessToken, CancellationToken ct = default);

    /// <summary>Bootstrap a fresh session's device row from the cached settings.</summary>
    Task EnsureDeviceAsync(string accessToken, string deviceId, string accountId, CancellationToken ct = default);

    /// <summary>
    /// The DEVICE's own baseline rows (device_id = eq) — the approved review
    /// resets the device's baselines and the next campaign re-seed must pull the rows the
    /// review regenerated: the account-only filter kept stale copies.
    /// </summary>
    Task<IReadOnlyList<BaselineRow>> PullBaselineAsync(string accessToken, string deviceId, string contextId, CancellationToken ct = default);

    /// <summary>All devices' baseline rows for a context (the account-context view). The COUNTERS are baseline-blind sums across devices: multi-table players accrue on every table played, on any device.</summary>
    Task<IReadOnlyList<BaselineRow>> PullTotalAsync(string accessToken, string contextId, CancellationToken ct = default);

    /// <summary>Upserts in batches of <see cref="PushPayload.BatchSize"/>; outcomes per batch (work_mem lesson).</summary>
    Task<SyncPushResult> PushDeltasAsync(string accessToken, PushPayload payload, CancellationToken ct = default);

    /// <summary>
    /// The single-active-writer claim. Sets <c>current_device_id_for_account</c> to
    /// the SUCCESSFUL writer — data in hand — so the account's OTHER devices leave the writer role. A
    /// projection lagging the stored column is defaulted, not error-surfaced (CloudSyncManager owns
    /// that); success = HTTP 204.
    /// </summary>
    Task<CloudResult> ClaimActiveDeviceAsync(string accessToken, string deviceId, CancellationToken ct = default);

    /// <summary>Replace-all per (device_id, context_id) — delete, then insert the full set.</summary>
    Task PushNotesAsync(
        string accessToken, string accountId, IReadOnlyList<CloudNote> notes,
        IReadOnlyDictionary<int, string> platformMap, CancellationToken ct = default);

    /// <summary>ALL notes of the account, hash lookup aliases included — database hash → local session.</summary>
    Task<IReadOnlyList<CloudNote>> PullNotesAsync(
        string accessToken, IReadOnlyDictionary<int, string> platformMap, CancellationToken ct = default);

    /// <summary>
    /// The bankroll history rows on the stable client UUIDv7 key (no natural unique
    /// index — same rule as counters). Movements replace-all per account (delete, then insert);
    /// snapshots upsert PER (account_id, client_snapshot_id).
    /// </summary>
    Task PushBankrollAsync(
        string accessToken, string accountId,
        IReadOnlyList<BankrollMovementRow> movements, IReadOnlyList<BankrollSnapshotRow> snapshots,
        CancellationToken ct = default);

    /// <summary>The ledger (Buy-in/Cash Out first, wire order — signs rebuild via ApplyCloudHistory) and
    /// the snapshot timeline, each in client order (the late-import walk needs the timeline sorted).</summary>
    Task<(IReadOnlyList<BankrollMovementRow> Movements, IReadOnlyList<BankrollSnapshotRow> Snapshots)>
        PullBankrollAsync(string accessToken, CancellationToken ct = default);

    /// <summary>report_sessions' owned spelling per platform — the READ needs a fixed
    /// per-screen mapping to compare names, and the REVIEW needs one verbatim rename name.</summary>
    Task<IReadOnlyDictionary<string, string>> PullHeroNicknamesAsync(string accessToken, IReadOnlyDictionary<int, string> platformMap, CancellationToken ct = default);
}
