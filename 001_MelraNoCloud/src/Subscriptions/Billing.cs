using System.Net.Http.Json;
using System.Text.Encodings.Web;
using System.Text.Json;
using MelraNo.Cloud.Auth;
using MelraNo.Core.Subscriptions;

namespace MelraNo.Cloud.Subscriptions;

// ── Payment method + open invoice ────────────────────────────────────────
//
// What the Billing screen shows beyond the plan name: a saved card ("Visa •••• 4242,
// scade 11/28") and a notice of an invoice you still owe. Deliberately small records.

/// <summary>The saved payment method, already in display form.</summary>
public sealed record PaymentCard(string Brand, string Last4, int ExpMonth, int ExpYear);

/// <summary>The customer's open invoice, if they have one.</summary>
public sealed record OpenInvoice(long AmountDueCents, string Currency, string HostedInvoiceUrl);

// ── Receipts ─────────────────────────────────────────────────────────────
//
// The customer's own payment history.

/// <summary>One of the customer's invoices, reduced to what a receipt line needs.</summary>
/// <param name="Number">The invoice's own number ("AB12-0042"); the row leads with it.</param>
/// <param name="TotalCents">Gross, in whole cents of <paramref name="Currency"/>.</param>
/// <param name="Status">"paid" / "open" / "void" and the like, as the server reports it.</param>
/// <param name="RefundedCents">Credit already returned against this payment, in cents (0 when none).</param>
public sealed record Receipt(string Number, DateTime CreatedUtc, long TotalCents, string Currency,
    string Status, string Url, string PdfUrl, long RefundedCents = 0)
{
    /// <summary>Paid and then refunded — in full or in part. The row says it rather than
    /// showing a charge that no longer stands.</summary>
    public string DisplayStatus => Status == "paid" && RefundedCents > 0
        ? RefundedCents >= TotalCents ? "refunded" : "partially_refunded"
        : Status;
}

// ── Entitlement cache ─────────────────────────────────────────────────────

/// <summary>
/// Owns the access-derived session state: the account's <see cref="EntitlementSnapshot"/>
/// as last read from the server, with the local fiscal-code hold applied on top.
///
/// <para>Cached for <see cref="DefaultTtl"/>. Invalidated, not just expired, on sign-in /
/// sign-out (<see cref="AuthService.StateChanged"/>) and whenever a caller asks for it.</para>
/// </summary>
public sealed class EntitlementService : IDisposable
{
    /// <summary>How long we trust a snapshot before asking the server again.</summary>
    public static readonly TimeSpan DefaultTtl = TimeSpan.FromMinutes(5);

    /// <summary>How long a declared pending change stays live.</summary>
    public static readonly TimeSpan PendingChangeWindow = TimeSpan.FromMinutes(3);

    private readonly ISubscriptionClient _client;
    private readonly AuthService _auth;
    private readonly TimeProvider _time;
    private readonly TimeSpan _ttl;

    private EntitlementSnapshot _raw = EntitlementSnapshot.Unknown;      // as the server said it
    private EntitlementSnapshot _cached = EntitlementSnapshot.Unknown;   // with the local hold applied
    private bool _fiscalCodeHold;
    private bool _holdChecked;      // asked at most once per account
    private DateTimeOffset _cachedAt;
    private bool _hasCache;
    private bool _everConfirmed;

    // Set while a change the user declared is awaiting the server's confirmation.
    private DateTimeOffset? _pendingUntil;

    // How we tell a state change from a reconfirmation: the state key last seen from the
    // server, and the one current when the change was declared.
    private string? _lastKnownKey;     // the serving state seen from the server
    private string? _expectedFrom;     // the last known serving state at ExpectChange() time

    public EntitlementService(ISubscriptionClient client, AuthService auth,
        TimeProvider? time = null, TimeSpan? ttl = null)
    {
        _client = client;
        _auth = auth;
        _time = time ?? TimeProvider.System;
        _ttl = ttl ?? DefaultTtl;
        // StateChanged covers both sign-in and sign-out. Invalidate tells them apart by
        // IsAuthenticated.
        _auth.StateChanged += Invalidate;
    }

    /// <summary>
    /// The current snapshot — what every gate reads — or <see cref="EntitlementSnapshot.Unknown"/>
    /// while no answer is in hand. The network call stays in <see cref="GetAsync"/>; this read
    /// is free and synchronous.
    /// </summary>
    public EntitlementSnapshot Current => _cached;

    /// <summary>
    /// True while a change the user declared is in flight and the declared window has not
    /// ended yet.
    /// </summary>
    public bool ChangePending => _pendingUntil is { } until && _time.GetUtcNow() < until;

    /// <summary>
    /// True once a declared change arrived — the server's state moved away from the one seen
    /// when it was declared. A newly declared change clears it.
    /// </summary>
    public bool ExpectedChangeArrived { get; private set; }

    /// <summary>
    /// Declares that the user just initiated a change the server must confirm, opening a
    /// window of <see cref="PendingChangeWindow"/>.
    /// </summary>
    public void ExpectChange()
    {
        // Declaring again restarts the window. Declared at 10:00, it stays pending until 10:03
        // unless a different state arrives sooner.
        _pendingUntil = _time.GetUtcNow() + PendingChangeWindow;
        // Capture *what* the user is changing, not just that they are: verification then
        // waits for a different serving state rather than the first reply. Nothing known
        // yet keeps first-reply semantics.
        _expectedFrom = _lastKnownKey;
        ExpectedChangeArrived = false;
    }

    /// <summary>True once a known answer has been read for the current account.</summary>
    public bool EverConfirmed => _everConfirmed;

    /// <summary>Announced on every cache change and on every change of the hold.</summary>
    public event Action? Changed;

    /// <summary>
    /// Returns the account's snapshot, using a fresh cached answer when there is one
    /// (unless <paramref name="forceRefresh"/>). Returns <see cref="EntitlementSnapshot.Unknown"/>
    /// when there is no usable token or the server cannot be reached.
    /// </summary>
    public async Task<EntitlementSnapshot> GetAsync(bool forceRefresh = false, CancellationToken ct = default)
    {
        // A declared change is never answered from the TTL cache. Idle visits keep the cache.
        if (!forceRefresh && !ChangePending && _hasCache && _time.GetUtcNow() - _cachedAt < _ttl)
            return _cached;

        // Null plans means the catalogue is fetched again. RefreshStateAsync is the path that
        // reuses it.
        return Store(await ReadAsync(null, ct));
    }

    /// <summary>Re-reads the account state, reusing the plan catalogue already on hand so only
    /// one network call happens when they are already cached.</summary>
    public async Task<EntitlementSnapshot> RefreshStateAsync(CancellationToken ct = default) =>
        Store(await ReadAsync(_cached.Known ? _cached.Plans : null, ct));

    private EntitlementSnapshot Store(EntitlementSnapshot snapshot)
    {
        // Runs before the snapshot is published so that handlers of Changed already see
        // ExpectedChangeArrived. Only known reads count: an unreachable server never ends a
        // pending window or moves the last known key.
        if (snapshot.Known) NoteKnownState(StateKey(snapshot));
        _raw = snapshot;
        _cached = WithHold(snapshot);
        _cachedAt = _time.GetUtcNow();
        _hasCache = snapshot.Known;
        if (snapshot.Known) _everConfirmed = true;
        Changed?.Invoke();
        return _cached;
    }

    /// <summary>
    /// Settles the fiscal-code hold from the account's billing summary. Applied by publishing
    /// a copy whose entitlement is capped; the raw cache underneath is untouched, so the hold
    /// lifts the moment the tax code does, with no refetch.
    /// </summary>
    public void NoteBillingSummary(BillingSummary? summary)
    {
        // Marking the hold as checked here stops ReadAsync from making its own billing-summary
        // lookup that would overwrite this answer.
        _holdChecked = true;
        var hold = HoldFrom(summary);
        // Same hold as before, so there is nothing to republish and Changed does not fire.
        if (hold == _fiscalCodeHold) return;

        _fiscalCodeHold = hold;
        // With no cache there is nothing to re-cap. The next Store applies the hold through
        // WithHold.
        if (_hasCache) _cached = WithHold(_raw);
        Changed?.Invoke();
    }

    private static bool HoldFrom(BillingSummary? summary) =>
        summary is { HasSubscription: true, Status: "active", Profile: { } profile }
        && profile.FiscalCodeMissing;

    /// <summary>Turns off tracker and AI for a known snapshot while the fiscal-code hold is set.</summary>
    private EntitlementSnapshot WithHold(EntitlementSnapshot s) =>
        !_fiscalCodeHold || !s.Known ? s
        : s with
        {
            Entitlement = s.Entitlement with { TrackerEnabled = false, AiEnabled = false },
            FiscalCodeHold = true,
        };

    /// <summary>
    /// A null state, a non-active app subscription or the free tier never triggers the
    /// billing-summary lookup.
    /// </summary>
    private static bool PaidAndActive(SubscriptionState? state) =>
        state?.App is { Status: SubscriptionStatus.Active } a && a.TierCode != "free";

    // Edge-detect from known reads: a key different from the one seen when the change was
    // declared ends the pending window.
    private void NoteKnownState(string key)
    {
        if (_pendingUntil is not null)
        {
            // A change declared before any known read takes the first known read as its baseline
            // and arrives only when a later known read differs from it.
            if (_expectedFrom is null) _expectedFrom = key;        // first known state of the session
            else if (key != _expectedFrom)
            {
                // Clearing the window also lets GetAsync answer from the TTL cache again.
                _pendingUntil = null;
                ExpectedChangeArrived = true;                      // verified change; announce once
            }
        }
        // Kept up to date even with nothing pending, so a later ExpectChange captures the state
        // the user is changing away from.
        _lastKnownKey = key;
    }

    // Covers both the app tier and the AI tier, so a move on either counts as a change.
    private static string StateKey(EntitlementSnapshot s) =>
        $"{s.Known}|{s.State?.App.TierCode}|{s.State?.App.Status}|{s.State?.App.ExpiresAtUtc:O}|{s.State?.Ai?.TierCode}|{s.State?.Ai?.Status}|{s.State?.Ai?.ExpiresAtUtc:O}";

    /// <summary>
    /// Drops the cached snapshot; the next <see cref="GetAsync"/> re-fetches. Called on
    /// sign-in/out and by callers whose action changes the account.
    /// </summary>
    public void Invalidate()
    {
        // While still signed in, only the snapshot is dropped. The pending change, its baseline
        // and the hold carry over, so an invalidation after the user's own action can still detect
        // the change arriving.
        _cached = EntitlementSnapshot.Unknown;
        _raw = EntitlementSnapshot.Unknown;
        _hasCache = false;
        // Nothing learned about one account may outlive its session.
        if (!_auth.IsAuthenticated)
        {
            _everConfirmed = false;
            _pendingUntil = null;
            _expectedFrom = null;
            _lastKnownKey = null;
            // Per account: the next sign-in must look at its own profile.
            _fiscalCodeHold = false;
            _holdChecked = false;
        }
        Changed?.Invoke();
    }

    private async Task<EntitlementSnapshot> ReadAsync(IReadOnlyList<SubscriptionPlan>? knownPlans, CancellationToken ct)
    {
        var token = await _auth.GetValidAccessTokenAsync(ct);
        if (token is null) return EntitlementSnapshot.Unknown;

        IReadOnlyList<SubscriptionPlan>? plans = knownPlans;
        if (plans is null)
        {
            // A plans failure returns Unknown without reading the entitlement at all.
            if (await _client.GetPlansAsync(token, ct) is not PlansResult.Ok p) return EntitlementSnapshot.Unknown;
            plans = p.Plans;
        }

        if (await _client.GetEntitlementAsync(token, ct) is not EntitlementReadResult.Ok read)
            return EntitlementSnapshot.Unknown;

        // Checked once per paid account per session; a failed lookup leaves the hold as it was.
        if (!_holdChecked && PaidAndActive(read.State))
        {
            // Set before the call, so a failed or cancelled lookup is not retried for this
            // account. The hold keeps its last value.
            _holdChecked = true;
            if (await _client.GetBillingSummaryAsync(token, ct) is BillingSummaryResult.Ok summary)
                _fiscalCodeHold = HoldFrom(summary.Summary);
        }

        // Built without the hold. Store caps it through WithHold, and _raw keeps this uncapped
        // copy.
        return new EntitlementSnapshot(read.Entitlement, read.State, plans, true, read.PendingDiscount, false);
    }

    /// <summary>
    /// Unsubscribing keeps AuthService from holding this instance alive and calling Invalidate
    /// after disposal.
    /// </summary>
    public void Dispose() => _auth.StateChanged -= Invalidate;
}
