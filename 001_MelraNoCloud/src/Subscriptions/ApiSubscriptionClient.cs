/*
 * Wraps the backend's subscription and billing HTTP endpoints in typed calls that do not throw,
 * for the app's subscription screens. Every request sends the caller's access token as a Bearer
 * header to a path appended to the configured base URL. The two catalog reads go through GetAsync,
 * which turns any non-success status into a failure. The billing calls go through SendAsync, which
 * returns the raw status so each caller can tell apart unauthorized, success, a coded refusal and
 * an unexpected status. Success bodies are decoded into private nullable Wire records and checked
 * field by field, so a missing required field becomes a 'malformed' failure instead of an
 * exception.
 */
using System.Net;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Net.Http.Json;
using System.Text.Json;
using MelraNo.Cloud.Analysis;
using MelraNo.Core.Subscriptions;

namespace MelraNo.Cloud.Subscriptions;

/// <summary>Client of melrano-api's subscription surface: GET /plans lists
/// what someone can buy, GET /me/entitlement says what the caller can do from the data
/// the server guarantees fresh.
/// COUPLED to the app-specific host (SUBSCRIPTIONS_SKELETON — the catalog authority);
/// the migration toward the central entitlement-service is recorded there. Calls are
/// serialised as Web (camelCase).</summary>
public sealed class ApiSubscriptionClient : ISubscriptionClient
{
    /// <summary>
    /// Shared by every serialise and deserialise call in the class. Web defaults write camelCase
    /// property names and match incoming names case-insensitively, so the PascalCase Wire records
    /// bind to camelCase JSON. Reusing one options instance also lets System.Text.Json cache its
    /// type metadata.
    /// </summary>
    private static readonly JsonSerializerOptions Wire =
        new(JsonSerializerDefaults.Web);

    /// <summary>
    /// Supplied by the caller and never disposed here. Its lifetime and its own timeout belong to
    /// whoever built it; that timeout is what surfaces below as the 'timeout' failure.
    /// </summary>
    private readonly HttpClient _http;
    /// <summary>
    /// Only BaseUrl is read. Each endpoint path starts with '/' and is joined by plain
    /// concatenation, so a base of 'X' plus '/plans' gives 'X/plans'.
    /// </summary>
    private readonly AnalysisApiConfig _config;

    public ApiSubscriptionClient(HttpClient http, AnalysisApiConfig config)
    {
        _http = http;
        _config = config;
    }

    /// <summary>
    /// Lists the catalog: one authenticated GET, then every row that has a code becomes a
    /// SubscriptionPlan.
    /// </summary>
    public async Task<PlansResult> GetPlansAsync(string accessToken, CancellationToken ct = default)
    {
        // GetAsync has already mapped 401, 503, other non-success statuses and transport errors to
        // Failure, so only a success body gets past this check.
        var result = await GetAsync(_config.BaseUrl + "/plans", accessToken, ct)
            .ConfigureAwait(false);
        if (result is FetchResult.Failure f)
        {
            return new PlansResult.Failure(f.Code, f.Message);
        }

        // The cast cannot fail: FetchResult's private constructor allows only its two nested
        // subtypes, and Failure was just handled.
        var body = ((FetchResult.Ok)result).Body;
        WirePlans? wire;
        try
        {
            // A non-JSON body is caught and folded into null, so it ends in the same 'malformed'
            // answer as a body without a plans array.
            wire = JsonSerializer.Deserialize<WirePlans>(body, Wire);
        }
        catch (JsonException)
        {
            wire = null;
        }

        // Only a present plans array counts. An empty array is still Ok with no plans, and rows
        // inside are filtered by ToPlans.
        return wire?.Plans is not null
            ? new PlansResult.Ok(ToPlans(wire.Plans))
            : new PlansResult.Failure("malformed", "Listino non riconosciuto.");
    }

    /// <summary>
    /// Reads the caller's entitlement, subscription state and any pending discount from one GET and
    /// returns them together in a single Ok.
    /// </summary>
    public async Task<EntitlementReadResult> GetEntitlementAsync(
        string accessToken,
        CancellationToken ct = default)
    {
        // Uses the same fetch path as the plans read, so the caller sees the same failure codes.
        var result = await GetAsync(_config.BaseUrl + "/me/entitlement", accessToken, ct)
            .ConfigureAwait(false);
        if (result is FetchResult.Failure f)
        {
            return new EntitlementReadResult.Failure(f.Code, f.Message);
        }

        var body = ((FetchResult.Ok)result).Body;
        WireMeEntitlement? wire;
        try
        {
            wire = JsonSerializer.Deserialize<WireMeEntitlement>(body, Wire);
        }
        catch (JsonException)
        {
            wire = null;
        }

        // Both the entitlement block and state.app are required, while state.ai and the pending
        // discount may be absent. For example, a body with entitlement and state but no app gives
        // 'malformed'. The pattern binds both the state and its app line for ToState.
        var w = wire?.Entitlement;
        if (w is null || wire?.State is not { App: { } app } s)
        {
            return new EntitlementReadResult.Failure("malformed", "Risposta dell'entitlement non riconosciuta.");
        }

        // Ceiling and hand cap pass through as nullable values. The two flags read as false when
        // absent, because WireEntitlement declares them non-nullable.
        return new EntitlementReadResult.Ok(
            new Entitlement(w.TrackerEnabled, w.AiEnabled, w.AiStakeCeilingCents, w.HandCap),
            ToState(s, app),
            ToDiscount(wire.PendingDiscount));
    }

    /// <summary>Registers an invite code — the same apply core a profile
    /// claim runs. Never throws: a transport failure is the network-specific stance, a
    /// control-plane refusal carries its code.</summary>
    public async Task<ReferralCodeResult> ResolveReferralCodeAsync(
        string accessToken,
        string code,
        CancellationToken ct = default)
    {
        // Sends inline rather than through SendAsync, but with the same Bearer header, JSON
        // options and exception mapping.
        try
        {
            using var req = new HttpRequestMessage(HttpMethod.Post, _config.BaseUrl + "/me/referral-code");
            // The anonymous object serialises as a single 'code' property.
            req.Content = JsonContent.Create(new { code }, options: Wire);
            req.Headers.Authorization = new AuthenticationHeaderValue("Bearer", accessToken);
            using var resp = await _http.SendAsync(req, ct).ConfigureAwait(false);
            // The body is read before the status is checked, so both the success branch and the
            // refusal branch can decode it.
            var body = await resp.Content.ReadAsStringAsync(ct).ConfigureAwait(false);
            // 401 is tested first, so an unauthorized answer is never decoded as a refusal.
            if (resp.StatusCode == HttpStatusCode.Unauthorized)
            {
                return new ReferralCodeResult.Failure("unauthorized", "Sessione non valida.");
            }
            if (resp.IsSuccessStatusCode)
            {
                var rok = TryRead<WireReferral>(body);
                // A success needs a non-blank outcome; the echoed code may be null and is passed
                // on unchanged.
                return !string.IsNullOrWhiteSpace(rok?.Outcome)
                    ? new ReferralCodeResult.Ok(rok.Outcome, rok.Code)
                    : new ReferralCodeResult.Failure("malformed", "Risposta senza esito.");
            }
            // Unlike the billing calls, a refusal here always stays a Failure. A decoded code and
            // reason are used when present; otherwise the status becomes the code, so a 409
            // without a code in the body gives 'http_409' with the generic text.
            var rerr = TryRead<WireRefusal>(body);
            return new ReferralCodeResult.Failure(
                rerr?.Code ?? $"http_{(int)resp.StatusCode}",
                rerr?.Reason ?? "Risposta imprevista dal server.");
        }
        catch (HttpRequestException ex)
        {
            // HttpRequestException covers connection-level failures; its message is appended to
            // the user-facing text.
            return new ReferralCodeResult.Failure("network", "Connessione al server non riuscita: " + ex.Message);
        }
        catch (TaskCanceledException) when (!ct.IsCancellationRequested)
        {
            // The filter lets a cancellation requested through the caller's token rethrow
            // unchanged. Only a cancellation the token did not request, such as HttpClient's own
            // timeout, becomes 'timeout'.
            return new ReferralCodeResult.Failure("timeout", "Richiesta scaduta.");
        }
    }

    /// <summary>
    /// A missing discount block gives null. Otherwise the redeem-by time goes through
    /// WireTime.ToUtc, and checking the raw fields is left to PendingDiscount.TryCreate.
    /// </summary>
    private static PendingDiscount? ToDiscount(WirePendingDiscount? d)
        => d is null
            ? null
            : PendingDiscount.TryCreate(
                d.Percent, d.Duration, d.Months, WireTime.ToUtc(d.RedeemByUtc));

    /// <summary>Authenticated POST of the right-rail basket. Never throws: a cancelled
    /// request stays a cancellation, everything else is a typed result the UI shows.</summary>
    public async Task<CheckoutResult> CreateCheckoutAsync(
        string accessToken,
        string kind,
        string code,
        string period,
        string country,
        string? aiCode = null,
        CancellationToken ct = default)
    {
        // Same inline send-and-map shape as the referral call; only the payload and the success
        // envelope differ.
        try
        {
            using var req = new HttpRequestMessage(HttpMethod.Post, _config.BaseUrl + "/billing/checkout");
            // All five basket fields are posted as camelCase properties of one JSON object.
            req.Content = JsonContent.Create(
                new { kind, code, period, country, aiCode }, options: Wire);
            req.Headers.Authorization = new AuthenticationHeaderValue("Bearer", accessToken);
            using var resp = await _http.SendAsync(req, ct).ConfigureAwait(false);
            var body = await resp.Content.ReadAsStringAsync(ct).ConfigureAwait(false);
            if (resp.StatusCode == HttpStatusCode.Unauthorized)
            {
                return new CheckoutResult.Failure("unauthorized", "Sessione non valida.");
            }

            if (resp.IsSuccessStatusCode)
            {
                // A 2xx counts only if it carries a non-blank url; otherwise it is 'malformed'.
                var ok = TryRead<WireCheckout>(body);
                return !string.IsNullOrWhiteSpace(ok?.Url)
                    ? new CheckoutResult.Ok(ok!.Url)
                    : new CheckoutResult.Failure("malformed", "Risposta senza URL.");
            }

            // A non-2xx body with a code becomes a typed Refused the UI can act on, with the
            // reason defaulting to empty. Without a code, the status becomes the failure code,
            // e.g. 502 gives 'http_502'.
            var refusal = TryRead<WireRefusal>(body);
            return refusal?.Code is not null
                ? new CheckoutResult.Refused(refusal.Code, refusal.Reason ?? "")
                : new CheckoutResult.Failure($"http_{(int)resp.StatusCode}", "Risposta imprevista dal server.");
        }
        catch (HttpRequestException ex)
        {
            return new CheckoutResult.Failure("network", "Connessione al server non riuscita: " + ex.Message);
        }
        catch (TaskCanceledException) when (!ct.IsCancellationRequested)
        {
            return new CheckoutResult.Failure("timeout", "Richiesta scaduta.");
        }
    }

    /// <summary>Authenticated POST to one of the hosted-page endpoints that all answer
    /// the same `{url}` envelope — shared by the card-update link.</summary>
    public Task<CheckoutResult> CreateCardUpdateAsync(
        string accessToken,
        CancellationToken ct = default)
        => HostedLinkAsync(_config.BaseUrl + "/billing/payment-method", accessToken, ct);

    /// <summary>
    /// Posts with no body and reads the same {url} envelope as checkout. SendAsync's Failure is
    /// checked first because on a transport error the status is the 0 placeholder.
    /// </summary>
    private async Task<CheckoutResult> HostedLinkAsync(
        string url,
        string accessToken,
        CancellationToken ct)
    {
        var (status, body, failure) = await SendAsync(
            HttpMethod.Post, url, accessToken, payload: null, ct).ConfigureAwait(false);
        if (failure is not null)
        {
            return new CheckoutResult.Failure(failure.Code, failure.Message);
        }

        if (status == HttpStatusCode.Unauthorized)
        {
            return new CheckoutResult.Failure("unauthorized", "Sessione non valida.");
        }

        // The 200–299 range is the same one IsSuccessStatusCode uses in the inline calls.
        if ((int)status is >= 200 and < 300)
        {
            var ok = TryRead<WireCheckout>(body);
            return !string.IsNullOrWhiteSpace(ok?.Url)
                ? new CheckoutResult.Ok(ok.Url)
                : new CheckoutResult.Failure("malformed", "Risposta senza URL.");
        }

        var refusal = TryRead<WireRefusal>(body);
        return refusal?.Code is not null
            ? new CheckoutResult.Refused(refusal.Code, refusal.Reason ?? "")
            : new CheckoutResult.Failure($"http_{(int)status}", "Risposta imprevista dal server.");
    }

    /// <summary>Pure paid-plan change: upgrade applies now, downgrade at the period
    /// end (None), leaving is separate. Refusals carry their typed code.</summary>
    public Task<ChangePlanResult> ChangePlanAsync(
        string accessToken,
        string code,
        CancellationToken ct = default)
        => ChangePlanCallAsync(HttpMethod.Post, new { code }, accessToken, ct);

    /// <summary>
    /// Uses DELETE on the change-plan endpoint with no body.
    /// </summary>
    public Task<ChangePlanResult> CancelPendingChangeAsync(
        string accessToken,
        CancellationToken ct = default)
        => ChangePlanCallAsync(HttpMethod.Delete, null, accessToken, ct);

    /// <summary>
    /// Shared by the plan change (POST with the target code) and the pending-change cancellation
    /// (DELETE without a body), both on one endpoint.
    /// </summary>
    private async Task<ChangePlanResult> ChangePlanCallAsync(
        HttpMethod method,
        object? payload,
        string accessToken,
        CancellationToken ct)
    {
        var (status, body, failure) = await SendAsync(
            method, _config.BaseUrl + "/billing/change-plan", accessToken, payload, ct)
            .ConfigureAwait(false);
        if (failure is not null)
        {
            return new ChangePlanResult.Failure(failure.Code, failure.Message);
        }
        if (status == HttpStatusCode.Unauthorized)
        {
            return new ChangePlanResult.Failure("unauthorized", "Sessione non valida.");
        }
        if ((int)status is >= 200 and < 300)
        {
            // A cancelled pending change has no plan body — the mode IS the answer.
            if (method == HttpMethod.Delete)
            {
                // The tier is empty because this path never reads the body.
                return new ChangePlanResult.Ok("canceled", "");
            }
            // A POST success needs both mode and tier. The effective time and the renewal total
            // may be null and pass through as received.
            var ok = TryRead<WireChangePlan>(body);
            return ok is null || ok.Mode is null || ok.Tier is null
                ? new ChangePlanResult.Failure("malformed", "Risposta non riconosciuta.")
                : new ChangePlanResult.Ok(ok.Mode, ok.Tier, ok.EffectiveAtUtc, ok.RenewalTotalCents);
        }
        // Same refusal mapping as the other billing calls: a body with a code is Refused, anything
        // else is 'http_' plus the status.
        var refusal = TryRead<WireRefusal>(body);
        return refusal?.Code is not null
            ? new ChangePlanResult.Refused(refusal.Code, refusal.Reason ?? "")
            : new ChangePlanResult.Failure($"http_{(int)status}", "Risposta imprevista dal server.");
    }

    public async Task<ChangePlanPreviewResult> PreviewChangePlanAsync(
        string accessToken,
        string code,
        CancellationToken ct = default)
    {
        // Prices a change to the given plan code. The quote id in the answer is the kind of value
        // ConfirmChangePlanAsync posts back.
        var (status, body, failure) = await SendAsync(
            HttpMethod.Post, _config.BaseUrl + "/billing/change-plan/preview", accessToken,
            new { code }, ct).ConfigureAwait(false);
        if (failure is not null)
        {
            return new ChangePlanPreviewResult.Failure(failure.Code, failure.Message);
        }
        if (status == HttpStatusCode.Unauthorized)
        {
            return new ChangePlanPreviewResult.Failure("unauthorized", "Sessione non valida.");
        }
        if ((int)status is >= 200 and < 300)
        {
            var ok = TryRead<WirePreview>(body);
            // This check runs before the general field test. An immediate-mode quote without
            // consent text is 'malformed' even when mode and tier are present, so the UI is never
            // handed an immediate quote with no text to show.
            if (ok is not null && ok.Mode == "immediate" && string.IsNullOrWhiteSpace(ok.ConsentText))
            {
                return new ChangePlanPreviewResult.Failure("malformed", "Preventivo senza il testo del consenso.");
            }
            // Quote id, amounts, currency, credits and expiry may all be null. A missing period
            // reads as 'monthly', and only the effective time goes through WireTime.ToUtc.
            return ok is null || ok.Mode is null || ok.Tier is null
                ? new ChangePlanPreviewResult.Failure("malformed", "Risposta non riconosciuta.")
                : new ChangePlanPreviewResult.Ok(
                    ok.Mode, ok.Tier, ok.QuoteId, ok.AmountDueCents, ok.TaxCents,
                    ok.Currency, ok.RecurringCents, ok.Period ?? "monthly",
                    ok.CreditsNow, WireTime.ToUtc(ok.EffectiveAtUtc), ok.ExpiresAtUtc,
                    ok.ConsentText, ok.RenewalTotalCents);
        }
        var refusal = TryRead<WireRefusal>(body);
        return refusal?.Code is not null
            ? new ChangePlanPreviewResult.Refused(refusal.Code, refusal.Reason ?? "")
            : new ChangePlanPreviewResult.Failure($"http_{(int)status}", "Risposta imprevista dal server.");
    }

    public async Task<ChangePlanConfirmResult> ConfirmChangePlanAsync(
        string accessToken,
        string quoteId,
        CancellationToken ct = default)
    {
        // Posts only the quote id, as a camelCase 'quoteId' property.
        var (status, body, failure) = await SendAsync(
            HttpMethod.Post, _config.BaseUrl + "/billing/change-plan/confirm", accessToken,
            new { quoteId }, ct).ConfigureAwait(false);
        if (failure is not null)
        {
            return new ChangePlanConfirmResult.Failure(failure.Code, failure.Message);
        }
        if (status == HttpStatusCode.Unauthorized)
        {
            return new ChangePlanConfirmResult.Failure("unauthorized", "Sessione non valida.");
        }
        if ((int)status is >= 200 and < 300)
        {
            var ok = TryRead<WireConfirm>(body);
            // Outcome, tier and amount are required. The amount is unwrapped from its nullable,
            // currency falls back to 'eur', and the invoice URL and decline code stay optional.
            return ok is null || ok.Outcome is null || ok.Tier is null || ok.AmountCents is null
                ? new ChangePlanConfirmResult.Failure("malformed", "Risposta non riconosciuta.")
                : new ChangePlanConfirmResult.Ok(
                    ok.Outcome, ok.Tier, ok.AmountCents.Value, ok.Currency ?? "eur",
                    ok.HostedInvoiceUrl, ok.DeclineCode);
        }
        var refusal = TryRead<WireRefusal>(body);
        return refusal?.Code is not null
            ? new ChangePlanConfirmResult.Refused(refusal.Code, refusal.Reason ?? "")
            : new ChangePlanConfirmResult.Failure($"http_{(int)status}", "Risposta imprevista dal server.");
    }

    /// <summary>Reconciles a successful checkout from the server against Stripe — the
    /// path that moves the local entitlement without waiting for the webhook.</summary>
    public async Task<ResyncResult> ResyncAsync(
        string accessToken,
        CancellationToken ct = default)
    {
        // POST with no body. A 2xx needs an outcome string; the detail is optional.
        var (status, body, failure) = await SendAsync(
            HttpMethod.Post, _config.BaseUrl + "/billing/resync", accessToken, null, ct)
            .ConfigureAwait(false);
        if (failure is not null)
        {
            return new ResyncResult.Failure(failure.Code, failure.Message);
        }
        if (status == HttpStatusCode.Unauthorized)
        {
            return new ResyncResult.Failure("unauthorized", "Sessione non valida.");
        }
        if ((int)status is >= 200 and < 300)
        {
            var ok = TryRead<WireResync>(body);
            return ok is null || ok.Outcome is null
                ? new ResyncResult.Failure("malformed", "Risposta non riconosciuta.")
                : new ResyncResult.Ok(ok.Outcome, ok.Detail);
        }
        var refusal = TryRead<WireRefusal>(body);
        return refusal?.Code is not null
            ? new ResyncResult.Refused(refusal.Code, refusal.Reason ?? "")
            : new ResyncResult.Failure($"http_{(int)status}", "Risposta imprevista dal server.");
    }

    /// <summary>The payment mirror; no subscription is told so because every other
    /// field is absent, and the control-plane refusal is the same typed stance as the others.</summary>
    public async Task<BillingSummaryResult> GetBillingSummaryAsync(
        string accessToken,
        CancellationToken ct = default)
    {
        var (status, body, failure) = await SendAsync(
            HttpMethod.Get, _config.BaseUrl + "/billing/summary", accessToken, null, ct)
            .ConfigureAwait(false);
        if (failure is not null)
        {
            return new BillingSummaryResult.Failure(failure.Code, failure.Message);
        }
        if (status == HttpStatusCode.Unauthorized)
        {
            return new BillingSummaryResult.Failure("unauthorized", "Sessione non valida.");
        }
        if ((int)status is >= 200 and < 300)
        {
            var ok = TryRead<WireSummary>(body);
            // hasSubscription must be a JSON boolean. When it is absent or null the whole answer
            // is 'malformed', because the two branches below depend on it.
            var has = ok?.HasSubscription;
            if (has is not bool hasSub)
            {
                return new BillingSummaryResult.Failure("malformed", "Risposta non riconosciuta.");
            }
            // The profile is built before branching so it is returned both with and without a
            // subscription. A missing fiscal-code flag reads as false.
            var profile = ok!.Profile is { } p
                ? new BillingProfile(
                    p.Country, p.FiscalCodeMasked,
                    p.FiscalCodeMissing ?? false, p.FirstName, p.LastName,
                    // Absent on an old server -> the 'missing' reading: the apply core
                    // derives it, the old behaviour (read the profile, prompt) holds.
                    p.ProfileMissing ?? true)
                : null;
            // Without a subscription every other field is ignored, and only the profile is copied
            // onto BillingSummary.None through a with-expression.
            if (!hasSub)
            {
                return new BillingSummaryResult.Ok(BillingSummary.None with { Profile = profile });
            }
            // A missing canceling flag reads as false, and a pending change is kept whenever the
            // block is present. A card needs last4: its brand falls back to 'card' and a missing
            // expiry month or year to 0. An open invoice needs an amount due, with currency
            // falling back to 'eur'. Without those fields each part is null.
            return new BillingSummaryResult.Ok(new BillingSummary(
                true, ok.Status!, ok.Canceling ?? false, WireTime.ToUtc(ok.CancelAtUtc), WireTime.ToUtc(ok.PeriodEndUtc),
                ok.PendingChange is { } pending
                    ? new PendingPlanChange(pending.Tier, WireTime.ToUtc(pending.EffectiveAtUtc), pending.RenewalTotalCents)
                    : null,
                ok.Card is { Last4: { } l4 } card
                    ? new PaymentCard(card.Brand ?? "card", l4, card.ExpMonth ?? 0, card.ExpYear ?? 0)
                    : null,
                ok.OpenInvoice is { AmountDueCents: { } due } inv
                    ? new OpenInvoice(due, inv.Currency ?? "eur", inv.HostedInvoiceUrl)
                    : null,
                profile));
        }
        var refusal = TryRead<WireRefusal>(body);
        return refusal?.Code is not null
            ? new BillingSummaryResult.Refused(refusal.Code, refusal.Reason ?? "")
            : new BillingSummaryResult.Failure($"http_{(int)status}", "Risposta imprevista dal server.");
    }

    /// <summary>Schedules the subscription to end; the end stance comes back in the
    /// answer, so the chip wording is never derived here.</summary>
    public async Task<CancelSubscriptionResult> CancelSubscriptionAsync(
        string accessToken,
        CancellationToken ct = default)
    {
        var (status, body, failure) = await SendAsync(
            HttpMethod.Post, _config.BaseUrl + "/billing/cancel", accessToken, null, ct)
            .ConfigureAwait(false);
        if (failure is not null)
        {
            return new CancelSubscriptionResult.Failure(failure.Code, failure.Message);
        }
        if (status == HttpStatusCode.Unauthorized)
        {
            return new CancelSubscriptionResult.Failure("unauthorized", "Sessione non valida.");
        }
        if ((int)status is >= 200 and < 300)
        {
            // A 2xx needs a mode; the end time may be null.
            var ok = TryRead<WireCancel>(body);
            return ok is null || ok.Mode is null
                ? new CancelSubscriptionResult.Failure("malformed", "Risposta non riconosciuta.")
                : new CancelSubscriptionResult.Ok(ok.Mode, WireTime.ToUtc(ok.EndsAtUtc));
        }
        var refusal = TryRead<WireRefusal>(body);
        return refusal?.Code is not null
            ? new CancelSubscriptionResult.Refused(refusal.Code, refusal.Reason ?? "")
            : new CancelSubscriptionResult.Failure($"http_{(int)status}", "Risposta imprevista dal server.");
    }

    /// <summary>Reverses the scheduled cancellation; the renewal date is echoed so the chip
    /// never restates it.</summary>
    public async Task<ReactivateSubscriptionResult> ReactivateSubscriptionAsync(
        string accessToken,
        CancellationToken ct = default)
    {
        var (status, body, failure) = await SendAsync(
            HttpMethod.Post, _config.BaseUrl + "/billing/reactivate", accessToken, null, ct)
            .ConfigureAwait(false);
        if (failure is not null)
        {
            return new ReactivateSubscriptionResult.Failure(failure.Code, failure.Message);
        }
        if (status == HttpStatusCode.Unauthorized)
        {
            return new ReactivateSubscriptionResult.Failure("unauthorized", "Sessione non valida.");
        }
        if ((int)status is >= 200 and < 300)
        {
            // Any decodable 2xx body is Ok, even one without renewsAtUtc; that null is handed to
            // WireTime.ToUtc.
            var ok = TryRead<WireReactivate>(body);
            return ok is null
                ? new ReactivateSubscriptionResult.Failure("malformed", "Risposta non riconosciuta.")
                : new ReactivateSubscriptionResult.Ok(WireTime.ToUtc(ok.RenewsAtUtc));
        }
        var refusal = TryRead<WireRefusal>(body);
        return refusal?.Code is not null
            ? new ReactivateSubscriptionResult.Refused(refusal.Code, refusal.Reason ?? "")
            : new ReactivateSubscriptionResult.Failure($"http_{(int)status}", "Risposta imprevista dal server.");
    }

    // ----- receipts and the tax identity -----

    public async Task<ReceiptsResult> GetReceiptsAsync(
        string accessToken,
        CancellationToken ct = default)
    {
        var (status, body, failure) = await SendAsync(
            HttpMethod.Get, _config.BaseUrl + "/billing/invoices", accessToken, null, ct)
            .ConfigureAwait(false);
        if (failure is not null)
        {
            return new ReceiptsResult.Failure(failure.Code, failure.Message);
        }
        if (status == HttpStatusCode.Unauthorized)
        {
            return new ReceiptsResult.Failure("unauthorized", "Sessione non valida.");
        }
        if ((int)status is >= 200 and < 300)
        {
            var ok = TryRead<WireInvoices>(body);
            // A missing invoices array is 'malformed', but rows lacking a number or a creation
            // time are dropped; three rows with one missing its number give two receipts. Missing
            // totals and refunds read as 0, currency as 'eur' and status as empty.
            return ok?.Invoices is null
                ? new ReceiptsResult.Failure("malformed", "Risposta non riconosciuta.")
                : new ReceiptsResult.Ok(ok.Invoices
                    .Where(i => i.Number is not null && i.CreatedUtc is not null)
                    .Select(i => new Receipt(
                        i.Number!, WireTime.ToUtc(i.CreatedUtc!.Value),
                        i.TotalCents ?? 0, i.Currency ?? "eur", i.Status ?? "",
                        i.Url, i.PdfUrl, i.RefundedCents ?? 0)).ToList());
        }
        var refusal = TryRead<WireRefusal>(body);
        return refusal?.Code is not null
            ? new ReceiptsResult.Refused(refusal.Code, refusal.Reason ?? "")
            : new ReceiptsResult.Failure($"http_{(int)status}", "Risposta imprevista dal server.");
    }

    public async Task<BillingProfileResult> SaveBillingProfileAsync(
        string accessToken,
        BillingProfileInput input,
        CancellationToken ct = default)
    {
        // The input is copied into an explicit camelCase object, so exactly these four fields are
        // posted.
        var (status, body, failure) = await SendAsync(
            HttpMethod.Post, _config.BaseUrl + "/billing/profile", accessToken,
            new
            {
                country = input.Country,
                fiscalCode = input.FiscalCode,
                firstName = input.FirstName,
                lastName = input.LastName,
            }, ct).ConfigureAwait(false);
        if (failure is not null)
        {
            return new BillingProfileResult.Failure(failure.Code, failure.Message);
        }
        if (status == HttpStatusCode.Unauthorized)
        {
            return new BillingProfileResult.Failure("unauthorized", "Sessione non valida.");
        }
        if ((int)status is >= 200 and < 300)
        {
            // Country is the one required field in the answer; the masked fiscal code passes
            // through even when null.
            var ok = TryRead<WireProfileSaved>(body);
            // The saved NAMES are the source of truth; an old server that omits them
            // leaves the typed ones confirmed (the same rule as the fiscal code).
            return ok is null || ok.Country is null
                ? new BillingProfileResult.Failure("malformed", "Risposta non riconosciuta.")
                : new BillingProfileResult.Ok(
                    ok.Country, ok.FiscalCodeMasked,
                    ok.FirstName ?? input.FirstName, ok.LastName ?? input.LastName);
        }
        var refusal = TryRead<WireRefusal>(body);
        return refusal?.Code is not null
            ? new BillingProfileResult.Refused(refusal.Code, refusal.Reason ?? "")
            : new BillingProfileResult.Failure($"http_{(int)status}", "Risposta imprevista dal server.");
    }

    /// <summary>One authenticated GET/POST/DELETE, failure mapped the whole time.</summary>
    private async Task<(HttpStatusCode Status, string Body, FetchResult.Failure? Failure)> SendAsync(
        HttpMethod method,
        string url,
        string accessToken,
        object? payload,
        CancellationToken ct)
    {
        // Returns the status and body for every HTTP answer, 401 and other errors included. A
        // Failure comes back only when no answer arrived; then the status is 0 and the body empty,
        // and callers never read either because they test Failure first.
        try
        {
            using var req = new HttpRequestMessage(method, url);
            // Calls without a payload send no content at all, rather than a JSON null.
            if (payload is not null)
            {
                req.Content = JsonContent.Create(payload, options: Wire);
            }
            req.Headers.Authorization = new AuthenticationHeaderValue("Bearer", accessToken);
            using var resp = await _http.SendAsync(req, ct).ConfigureAwait(false);
            // The body is read whatever the status, since refusals carry their code in it.
            var body = await resp.Content.ReadAsStringAsync(ct).ConfigureAwait(false);
            return (resp.StatusCode, body, null);
        }
        catch (HttpRequestException ex)
        {
            return (0, "", new FetchResult.Failure("network", "Connessione al server non riuscita: " + ex.Message));
        }
        catch (TaskCanceledException) when (!ct.IsCancellationRequested)
        {
            return (0, "", new FetchResult.Failure("timeout", "Richiesta scaduta."));
        }
    }

    /// <summary>Decodes an answer body; a non-JSON body is null, left to the caller's
    /// malformed or generic HTTP failure.</summary>
    private static T? TryRead<T>(string body) where T : class
    {
        // Only JsonException is caught. A body that is the JSON literal null also yields null,
        // which callers treat the same as an unreadable body.
        try
        {
            return JsonSerializer.Deserialize<T>(body, Wire);
        }
        catch (JsonException)
        {
            return null;
        }
    }

    /// <summary>
    /// Unlike SendAsync, this decides success itself: 401 is 'unauthorized', 503 is 'unavailable',
    /// and any other non-2xx is 'http_' plus the code. So callers decode only Ok bodies.
    /// </summary>
    private async Task<FetchResult> GetAsync(string url, string accessToken, CancellationToken ct)
    {
        try
        {
            using var req = new HttpRequestMessage(HttpMethod.Get, url);
            req.Headers.Authorization = new AuthenticationHeaderValue("Bearer", accessToken);
            using var resp = await _http.SendAsync(req, ct).ConfigureAwait(false);
            var body = await resp.Content.ReadAsStringAsync(ct).ConfigureAwait(false);
            if (resp.StatusCode == HttpStatusCode.Unauthorized)
            {
                return new FetchResult.Failure("unauthorized", "Sessione non valida.");
            }

            if (resp.StatusCode == HttpStatusCode.ServiceUnavailable)
            {
                return new FetchResult.Failure("unavailable", "Il server non riesce a leggere il dato.");
            }

            return resp.IsSuccessStatusCode
                ? new FetchResult.Ok(body)
                : new FetchResult.Failure($"http_{(int)resp.StatusCode}", "Risposta imprevista dal server.");
        }
        catch (HttpRequestException ex)
        {
            return new FetchResult.Failure("network", "Connessione al server non riuscita: " + ex.Message);
        }
        catch (TaskCanceledException) when (!ct.IsCancellationRequested)
        {
            return new FetchResult.Failure("timeout", "Richiesta scaduta.");
        }
    }

    /// <summary>
    /// Rows keep the order the server sent; SortOrder is copied, not applied. The display name
    /// falls back to the code, and HandCap is null for every catalog row.
    /// </summary>
    private static IReadOnlyList<SubscriptionPlan> ToPlans(IReadOnlyList<WirePlan> rows)
    {
        var plans = new List<SubscriptionPlan>(rows.Count);
        foreach (var w in rows)
        {
            if (w.Code is not { } code)
            {
                continue; // contract violation -> drop the row, never a crash
            }
            // Prices and limits stay nullable, e.g. a plan without a yearly price carries null
            // rather than 0.
            plans.Add(new SubscriptionPlan(
                code,
                ToLine(w.Line),
                w.DisplayName ?? code,
                w.StakeCeilingCents,
                w.MonthlyCreditGrant,
                w.PriceMonthCents,
                w.PriceYearCents,
                w.SortOrder,
                HandCap: null,
                w.Accent));
        }

        return plans;
    }

    /// <summary>
    /// The app line has already been checked to be present by the caller; the AI line maps to null
    /// when absent.
    /// </summary>
    private static SubscriptionState ToState(WireState s, WireLine app)
        => new(
            ToSubscription(app),
            s.Ai is not null ? ToSubscription(s.Ai) : null,
            WireTime.ToUtc(s.TrialEndsAtUtc));

    /// <summary>
    /// A missing tier code reads as 'free', and status and period go through the tolerant mappings
    /// below.
    /// </summary>
    private static LineSubscription ToSubscription(WireLine l)
        => new(
            l.TierCode ?? "free",
            ToStatus(l.Status),
            ToPeriod(l.BillingPeriod),
            WireTime.ToUtc(l.ExpiresAtUtc));

    /// <summary>
    /// Any status other than the three known strings maps to Canceled, null and unknown server
    /// values included; 'paused' would read as Canceled.
    /// </summary>
    private static SubscriptionStatus ToStatus(string? s) => s switch
    {
        "active" => SubscriptionStatus.Active,
        "trial" => SubscriptionStatus.Trial,
        "past_due" => SubscriptionStatus.PastDue,
        _ => SubscriptionStatus.Canceled,
    };

    /// <summary>
    /// An unknown or missing period becomes null rather than a default period.
    /// </summary>
    private static BillingPeriod? ToPeriod(string? s) => s switch
    {
        "monthly" => BillingPeriod.Monthly,
        "annual" => BillingPeriod.Annual,
        _ => null,
    };

    /// <summary>
    /// Only the exact string 'ai' selects the AI line; everything else, null included, is App.
    /// </summary>
    private static SubscriptionLine ToLine(string? s) => s switch
    {
        "ai" => SubscriptionLine.Ai,
        _ => SubscriptionLine.App,
    };

    /// <summary>
    /// The Wire records mirror the JSON answers through the Web options. Their fields are nullable,
    /// so an absent key reads as null and each caller decides what is required.
    /// </summary>
    private sealed record WireCancel(string? Mode, DateTime? EndsAtUtc);

    private sealed record WireReactivate(DateTime? RenewsAtUtc);

    private sealed record WireInvoices(List<WireInvoice>? Invoices);

    /// <summary>
    /// Amounts are long cents; Url and PdfUrl are passed to Receipt unchanged.
    /// </summary>
    private sealed record WireInvoice(
        string? Number,
        DateTime? CreatedUtc,
        long? TotalCents,
        string? Currency,
        string? Status,
        string? Url,
        string? PdfUrl,
        long? RefundedCents);

    /// <summary>
    /// The name parameters default to null, so an answer without them still binds and the caller
    /// falls back to the typed names.
    /// </summary>
    private sealed record WireProfileSaved(
        string? Country,
        string? FiscalCodeMasked,
        string? FirstName = null,
        string? LastName = null);

    private sealed record WireSummary(
        bool? HasSubscription,
        string? Status,
        bool? Canceling,
        DateTime? CancelAtUtc,
        DateTime? PeriodEndUtc,
        WirePendingChange? PendingChange,
        WireCard? Card,
        WireOpenInvoice? OpenInvoice,
        WireProfile? Profile = null);

    /// <summary>
    /// ProfileMissing stays null when absent, and the summary mapping reads that as true.
    /// </summary>
    private sealed record WireProfile(
        string? Country,
        string? FiscalCodeMasked,
        bool? FiscalCodeMissing,
        string? FirstName = null,
        string? LastName = null,
        bool? ProfileMissing = null);

    private sealed record WirePendingChange(string? Tier, DateTime? EffectiveAtUtc, int? RenewalTotalCents);

    private sealed record WireCard(string? Brand, string? Last4, int? ExpMonth, int? ExpYear);

    private sealed record WireOpenInvoice(long? AmountDueCents, string? Currency, string? HostedInvoiceUrl);

    /// <summary>
    /// Amount due, tax and credits are long, while the recurring and renewal totals are int cents.
    /// </summary>
    private sealed record WirePreview(
        string? Mode,
        string? Tier,
        string? QuoteId,
        long? AmountDueCents,
        long? TaxCents,
        string? Currency,
        int? RecurringCents,
        string? Period,
        long? CreditsNow,
        DateTime? EffectiveAtUtc,
        DateTime? ExpiresAtUtc,
        string? ConsentText,
        int? RenewalTotalCents = null);

    private sealed record WireConfirm(
        string? Outcome,
        string? Tier,
        long? AmountCents,
        string? Currency,
        string? HostedInvoiceUrl,
        string? DeclineCode);

    private sealed record WireResync(string? Outcome, string? Detail);

    private sealed record WireChangePlan(string? Mode, string? Tier, DateTime? EffectiveAtUtc, int? RenewalTotalCents);

    private sealed record WireCheckout(string? Url);

    private sealed record WireRefusal(string? Code, string? Reason);

    /// <summary>
    /// Closed result type of GetAsync: the private constructor means only Ok and Failure exist,
    /// which is why callers can cast after ruling out Failure. SendAsync reuses Failure for its
    /// transport errors.
    /// </summary>
    private abstract record FetchResult
    {
        private FetchResult()
        {
        }

        public sealed record Ok(string Body) : FetchResult;

        public sealed record Failure(string Code, string Message) : FetchResult;
    }

    /// <summary>
    /// The two flags are non-nullable, so an absent key binds as false while the ceiling and cap
    /// stay null.
    /// </summary>
    private sealed record WireEntitlement(bool TrackerEnabled, bool AiEnabled, int? AiStakeCeilingCents, int? HandCap);

    private sealed record WireLine(string? TierCode, string? Status, string? BillingPeriod, DateTime? ExpiresAtUtc);

    private sealed record WireState(WireLine? App, WireLine? Ai, DateTime? TrialEndsAtUtc);

    private sealed record WireMeEntitlement(
        WireEntitlement? Entitlement,
        WireState? State,
        WirePendingDiscount? PendingDiscount);

    private sealed record WirePendingDiscount(decimal? Percent, string? Duration, int? Months, DateTime? RedeemByUtc);

    private sealed record WireReferral(string? Outcome, string? Code);

    /// <summary>
    /// SortOrder is the only non-nullable field, so an absent key reads as 0.
    /// </summary>
    private sealed record WirePlan(
        string? Code,
        string? Line,
        string? DisplayName,
        int? StakeCeilingCents,
        long? MonthlyCreditGrant,
        int? PriceMonthCents,
        int? PriceYearCents,
        int SortOrder,
        string? Accent);

    /// <summary>
    /// A body without a plans key leaves Plans null, which GetPlansAsync reports as 'malformed'.
    /// </summary>
    private sealed record WirePlans(IReadOnlyList<WirePlan>? Plans);
}
