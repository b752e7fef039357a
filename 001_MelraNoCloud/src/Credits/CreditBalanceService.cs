using System.Globalization;
using System.Text.Json;
using MelraNo.Cloud.Analysis;
using MelraNo.Cloud.Auth;
using MelraNo.Cloud.Subscriptions;
using MelraNo.Core.Diagnostics;
using MelraNo.Core.Subscriptions;

namespace MelraNo.Cloud.Credits;

/// <summary>
/// Caches the balance, pack catalogue and depth costs behind one timestamp; any failed read, auth
/// state change or plan change drops the balance so callers never see a stale figure as current.
/// </summary>
public sealed class CreditBalanceService : IDisposable
{
    public static readonly TimeSpan DefaultTtl = TimeSpan.FromMinutes(2);

    private static readonly IReadOnlyDictionary<string, long> Empty = new Dictionary<string, long>();

    private readonly ICreditsClient _client;
    private readonly AuthService _auth;
    private readonly TimeProvider _time;
    private readonly TimeSpan _ttl;
    private readonly IActivityLog _log;
    private CreditBalance? _cached;
    private DateTimeOffset _cachedAt;
    private string? _plafondKey;
    private IReadOnlyList<CreditPack>? _packs;
    private IReadOnlyDictionary<string, long>? _depthCosts;

    public CreditBalanceService(ICreditsClient client, AuthService auth,
        TimeProvider? time = null, TimeSpan? ttl = null, IActivityLog? log = null)
    {
        _client = client;
        _auth = auth;
        _time = time ?? TimeProvider.System;
        _ttl = ttl ?? DefaultTtl;
        _log = log ?? NullActivityLog.Instance;
        _auth.StateChanged += Invalidate;
    }

    public CreditBalance? Current => _cached;

    public event Action? Changed;

    /// Saldo corrente; altrimenti letto fresco se la cache è vecchia. <see langword="null"/> se non
    /// autenticati o errore di rete (NO-API-LEVE: chi chiama ripiega sul saldo noto).
    public async Task<CreditBalance?> GetAsync(bool forceRefresh = false, CancellationToken ct = default)
    {
        if (!forceRefresh && IsFresh)
        {
            return _cached;
        }
        return (await ReadAsync(ct))?.Balance;
    }

    public async Task<IReadOnlyList<CreditPack>> GetPacksAsync(CancellationToken ct = default)
    {
        if (IsFresh && _packs is not null)
        {
            return _packs;
        }
        return (await ReadAsync(ct))?.Packs ?? Array.Empty<CreditPack>();
    }

    public async Task<IReadOnlyDictionary<string, long>> GetDepthCostsAsync(CancellationToken ct = default)
    {
        // Depth costs skip the freshness check: once loaded they stay until a later read brings a
        // non-empty table, and are never cleared by Invalidate.
        if (_depthCosts is not null)
        {
            return _depthCosts;
        }

        var costs = (await ReadAsync(ct))?.DepthCosts;
        // An empty table from the server falls back to the shared empty dictionary and is not
        // cached, so the next call reads again.
        return costs is { Count: > 0 } ? costs : Empty;
    }

    private async Task<CreditsReadResult.Ok?> ReadAsync(CancellationToken ct)
    {
        var token = await _auth.GetValidAccessTokenAsync(ct);
        if (token is null)
        {
            _log.Warn("Saldo crediti non letto: nessun token valido");
            // Drops the balance so Current does not outlive the session that produced it.
            Invalidate();
            return null;
        }

        var result = await _client.GetCreditsAsync(token, ct);
        if (result is not CreditsReadResult.Ok ok)
        {
            _log.Warn($"Saldo crediti non letto [{(result as CreditsReadResult.Failure)?.Code ?? "sconosciuto"}]");
            Invalidate();
            return null;
        }

        _packs = ok.Packs;
        // A read without depth_costs keeps the previously known costs rather than wiping them.
        if (ok.DepthCosts.Count > 0)
        {
            _depthCosts = ok.DepthCosts;
        }

        Set(ok.Balance);
        return ok;
    }

    /// <summary>
    /// Freshness is measured from the last Set; with the default two-minute TTL a balance set at
    /// 10:00:00 is served until 10:01:59.999.
    /// </summary>
    private bool IsFresh => _cached is not null && _time.GetUtcNow() - _cachedAt < _ttl;

    public void ApplyOutcome(AnalysisApiResult result)
    {
        switch (result)
        {
            case AnalysisApiResult.Delivered delivered:
            {
                // The delivered figures are applied only when plafond and top-up are both present
                // and the period end agrees with the cached one; otherwise the balance is dropped
                // and the next read fetches it whole.
                if (delivered.Plafond is { } plafond && delivered.Topup is { } topup
                    && PeriodUnchanged(delivered.PeriodEndUtc))
                {
                    Set(new CreditBalance(delivered.Balance, plafond, topup,
                        delivered.PeriodEndUtc ?? _cached?.PeriodEndUtc, _cached?.PlafondGranted, null));
                }
                else
                {
                    Invalidate();
                }

                break;
            }
            case AnalysisApiResult.InsufficientCredits insufficient:
                // Limit outcomes report only a total, so the cache is kept when it matches and
                // dropped when it differs.
                Reconcile(insufficient.Balance);
                break;
            case AnalysisApiResult.TrialMicroLimit trialLimit:
                Reconcile(trialLimit.Balance);
                break;
            case AnalysisApiResult.FairUseLimit fairUseLimit:
                Reconcile(fairUseLimit.Balance);
                break;
            case AnalysisApiResult.Rejected or AnalysisApiResult.Unavailable:
                Invalidate();
                break;
        }
    }

    public void Invalidate()
    {
        // Raises Changed only on a real transition from cached to empty, so repeated invalidations
        // do not spam listeners.
        if (_cached is null)
        {
            return;
        }
        _cached = null;
        Changed?.Invoke();
    }

    public void NoteEntitlement(EntitlementSnapshot snapshot)
    {
        // An unknown snapshot neither sets nor compares the key, so a later known snapshot is not
        // taken as a plan change.
        if (!snapshot.Known)
        {
            return;
        }
        var key = PlafondKey(snapshot);
        // The first known snapshot only records the key; invalidation happens from the second one
        // onward, when plan, status or dates differ.
        if (_plafondKey is not null && _plafondKey != key)
        {
            Invalidate();
        }
        _plafondKey = key;
    }

    private static string PlafondKey(EntitlementSnapshot snapshot)
    {
        var state = snapshot.State;
        // Dates use the round-trip "O" format with invariant culture so the same instant always
        // yields the same key; absent parts become "-".
        return string.Join('|', snapshot.AiPlan?.Code ?? "-", state?.Ai?.Status.ToString() ?? "-",
            state?.Ai?.StartedAtUtc?.ToString("O", CultureInfo.InvariantCulture) ?? "-",
            state?.Ai?.ExpiresAtUtc?.ToString("O", CultureInfo.InvariantCulture) ?? "-",
            state?.App.Status.ToString() ?? "-",
            state?.TrialEndsAtUtc?.ToString("O", CultureInfo.InvariantCulture) ?? "-");
    }

    /// <summary>
    /// Missing period on either side counts as unchanged; otherwise ends within one second of each
    /// other, e.g. 23:59:59.4 and 23:59:59.9, are the same period.
    /// </summary>
    private bool PeriodUnchanged(DateTime? periodEndUtc)
        => _cached?.PeriodEndUtc is not { } current || periodEndUtc is not { } reported
            || (ToUtc(current) - ToUtc(reported)).Duration() < TimeSpan.FromSeconds(1);

    private static DateTime ToUtc(DateTime value) => value.Kind switch
    {
        DateTimeKind.Utc => value,
        DateTimeKind.Local => value.ToUniversalTime(),
        _ => DateTime.SpecifyKind(value, DateTimeKind.Utc),
    };

    private void Reconcile(long total)
    {
        // With nothing cached there is nothing to reconcile against.
        if (_cached is null)
        {
            return;
        }
        if (_cached.Total != total)
        {
            Invalidate();
        }
    }

    private void Set(CreditBalance balance)
    {
        _cached = balance;
        _cachedAt = _time.GetUtcNow();
        Changed?.Invoke();
    }

    public void Dispose()
    {
        // Unhooks from AuthService so the service can be collected and stops invalidating after
        // disposal.
        _auth.StateChanged -= Invalidate;
    }
}

/// <summary>
/// Esito della lettura di <c>GET /credits</c>: distingue l'esito vero dalla rete unica di
/// fiducia di <see cref="UnavailableCreditsClient"/>, così il chiamante non confonde
/// «nessun backend» con «saldo zero verificato».
/// </summary>
public abstract record CreditsReadResult
{
    private CreditsReadResult()
    {
    }

    /// Lettura riuscita: saldo + catalogo + costi di profondità da <c>depth_costs</c>.
    public sealed record Ok(
        CreditBalance Balance,
        IReadOnlyList<CreditPack> Packs,
        IReadOnlyDictionary<string, long> DepthCosts) : CreditsReadResult;

    /// Lettura fallita; <see cref="Code"/> è il codice dell'errore.
    public sealed record Failure(string Code, string Message) : CreditsReadResult;
}

/// <summary>
/// Criterio di «tuttavia un acquisto manuale è arrivato?» dopo l'esito indefinito dell'installazione
/// guidata: <c>true</c> solo se il totale cresce di almeno il tagliando dovuto rispetto al saldo
/// misurato prima che l'acquisto partisse. Guardare il solo aumento del saldo permetterebbe di
/// riparare su un acquisto troppo piccolo (es. tagliando da 10 con saldo che sale di 1).
/// <c>PackCredits</c> <c>0</c> — nessun tagliando — non ripara.
/// </summary>
public static class TopUpArrival
{
    /// <summary>
    /// Both totals must be known and the rise must reach the pack size: with a pack of 10, 50 to 60
    /// counts, 50 to 51 does not.
    /// </summary>
    public static bool Seen(long? totalBefore, long? totalNow, long packCredits)
        => totalBefore is { } before && totalNow is { } now && packCredits > 0 && now - before >= packCredits;
}

/// <summary>
/// Client senza backend: nessuna rete, restituisce il codice <c>no_backend</c> invece di lanciare
/// eccezioni nel percorso utente (NO-API-LEVE).
/// </summary>
public sealed class UnavailableCreditsClient : ICreditsClient
{
    public Task<CreditsReadResult> GetCreditsAsync(string accessToken, CancellationToken ct = default)
        => Task.FromResult<CreditsReadResult>(new CreditsReadResult.Failure("no_backend", "Nessun backend configurato per questo ambiente."));
}
