// Stand-in for the billing endpoints (/billing/*): every payment link opens a stand-in page that takes no payment, so accounts stay unpaid.
using System.Net;
using System.Text.Json.Nodes;
using System.Text.RegularExpressions;
using static MelraNo.Stubs.Http;

namespace MelraNo.Stubs;

internal static class Billing
{
    private static readonly string[] Eea =
        ["AT", "BE", "BG", "HR", "CY", "CZ", "DK", "EE", "FI", "FR", "DE", "GR", "HU", "IE", "IT", "LV", "LT", "LU", "MT", "NL", "PL", "PT", "RO", "SK", "SI", "ES", "SE", "IS", "LI", "NO"];

    public static void Map(RouteGroupBuilder g, Store s)
    {
        g.MapPost("/billing/checkout", (HttpRequest r, JsonObject? body) => Authed(s, r, (a, _) => Checkout(s, r, a, body)));

        g.MapPost("/billing/payment-method", (HttpRequest r) => Authed(s, r, (a, _) => a.App is null
            ? Refuse(409, "no_customer", "No billing customer yet.")
            : Results.Json(new { url = Link(s, r, a, "Card update", 0) })));

        g.MapGet("/billing/page/{id}", (string id) => s.Checkouts.TryGetValue(id, out var c)
            ? Results.Content($"""
                <!doctype html><meta charset="utf-8"><title>Stand-in payment page</title>
                <h1>Stand-in payment page</h1>
                <p>{WebUtility.HtmlEncode(c.What)}{(c.AmountCents > 0 ? $" &mdash; {c.AmountCents / 100m:0.00} EUR" : "")}</p>
                <p>This page stands in for the payment provider. It takes no payment and stores no card: the account stays unpaid.</p>
                """, "text/html")
            : Results.NotFound());

        g.MapGet("/billing/summary", (HttpRequest r) => Authed(s, r, (a, _) => Summary(a, DateTime.UtcNow)));

        // No payment is ever taken here: the invoices are those of the periods the test-only route set paid.
        g.MapGet("/billing/invoices", (HttpRequest r) => Authed(s, r, (a, _) => Results.Json(new
        {
            invoices = a.Invoices.Select(i => new
            {
                number = i.Number, createdUtc = i.Created, totalCents = i.TotalCents, currency = "eur", status = "paid",
                url = $"{r.Scheme}://{r.Host}/billing/receipts/{i.Number}", pdfUrl = (string?)null, refundedCents = 0,
            }),
        })));

        g.MapGet("/billing/receipts/{number}", (string number) => s.Accounts.Values.SelectMany(a => a.Invoices).FirstOrDefault(i => i.Number == number) is { } i
            ? Results.Content($"""
                <!doctype html><meta charset="utf-8"><title>Stand-in receipt {i.Number}</title>
                <h1>Stand-in receipt {i.Number}</h1>
                <p>{i.Created:yyyy-MM-dd} &mdash; {WebUtility.HtmlEncode(i.What)} &mdash; {i.TotalCents / 100m:0.00} EUR</p>
                """, "text/html")
            : Results.NotFound());

        g.MapPost("/billing/profile", (HttpRequest r, JsonObject? body) => Authed(s, r, (a, _) =>
        {
            var country = (Str(body, "country") ?? "").Trim().ToUpperInvariant();
            var (first, last) = ((Str(body, "firstName") ?? "").Trim(), (Str(body, "lastName") ?? "").Trim());
            var fiscal = Str(body, "fiscalCode")?.Trim().ToUpperInvariant() is { Length: > 0 } f ? f : null;
            if (country.Length != 2) return Refuse(400, "billing_profile_required", "The country is required.");
            if (first.Length == 0 || last.Length == 0) return Refuse(400, "name_required", "First and last name are required.");
            if (country == "IT" && fiscal is null) return Refuse(400, "fiscal_code_required", "An Italian billing address needs the fiscal code.");
            if (fiscal is not null && !Regex.IsMatch(fiscal, "^[A-Z]{6}[0-9LMNPQRSTUV]{2}[A-Z][0-9LMNPQRSTUV]{2}[A-Z][0-9LMNPQRSTUV]{3}[A-Z]$"))
                return Refuse(400, "fiscal_code_invalid", "The fiscal code is not valid.");
            a.Profile = (country, fiscal, first, last);
            return Results.Json(new { country, fiscalCodeMasked = Mask(fiscal), firstName = first, lastName = last });
        }));

        g.MapPost("/billing/change-plan/preview", (HttpRequest r, JsonObject? body) => Authed(s, r, (a, _) =>
        {
            var now = DateTime.UtcNow;
            if (ChangeGap(a, Str(body, "code"), now) is { } gap) return gap;
            Plan target = AppApi.Plan(Str(body, "code"))!, current = AppApi.Plan(a.Ai!.Tier)!;
            var (period, renewal) = (a.Ai.Period, Renewal(a, target.Code));
            var (price, was) = (Price(target, period), Price(current, period));
            if (price <= was)
                return Results.Json(new { mode = "scheduled", tier = target.Code, period, recurringCents = price, effectiveAtUtc = a.Ai.End, renewalTotalCents = renewal });
            if (ProfileGap(a) is { } missing) return missing;
            // An upgrade is charged now for the rest of the period, pro rata.
            var left = (a.Ai.End - now) / (a.Ai.End - a.Ai.Start);
            var due = (long)Math.Round((price - was) * left);
            var q = new Quote(Guid.NewGuid().ToString("N"), current.Code, target.Code, due, now.AddMinutes(15));
            a.Quotes[q.Id] = q;
            return Results.Json(new
            {
                mode = "immediate", tier = target.Code, quoteId = q.Id, amountDueCents = due, taxCents = due * 22 / 122, currency = "eur",
                recurringCents = price, period, creditsNow = (long)Math.Round(((target.Grant ?? 0) - (current.Grant ?? 0)) * left),
                effectiveAtUtc = now, expiresAtUtc = q.Expires, renewalTotalCents = renewal,
                consentText = $"Authorize an immediate charge of {due / 100m:0.00} EUR to move to {target.Name}; from {a.Ai.End:yyyy-MM-dd} the renewal is {renewal / 100m:0.00} EUR.",
            });
        }));

        g.MapPost("/billing/change-plan/confirm", (HttpRequest r, JsonObject? body) => Authed(s, r, (a, _) =>
        {
            var now = DateTime.UtcNow;
            if (Str(body, "quoteId") is not { } id || !a.Quotes.TryGetValue(id, out var q)) return Refuse(404, "quote_not_found", "No such quote.");
            if (q.Consumed) return Refuse(409, "quote_consumed", "The quote was already used.");
            if (now >= q.Expires) return Refuse(409, "quote_expired", "The quote has expired.");
            if (a.Ai?.Tier != q.BaseTier) return Refuse(409, "quote_stale", "The subscription changed since the quote.");
            q.Consumed = true;
            // The charge waits on a stand-in page that never takes it, so the plan stays as it is.
            return Results.Json(new
            {
                outcome = "requires_action", tier = q.Tier, amountCents = q.Amount, currency = "eur",
                hostedInvoiceUrl = Link(s, r, a, $"Change to {AppApi.Plan(q.Tier)!.Name}", q.Amount), declineCode = (string?)null,
            });
        }));

        g.MapPost("/billing/change-plan", (HttpRequest r, JsonObject? body) => Authed(s, r, (a, _) =>
        {
            var code = Str(body, "code");
            if (ChangeGap(a, code, DateTime.UtcNow) is { } gap) return gap;
            a.PendingChange = (code!, a.Ai!.End);
            return Results.Json(new { mode = "scheduled", tier = code, effectiveAtUtc = a.Ai.End, renewalTotalCents = Renewal(a, code) });
        }));

        g.MapDelete("/billing/change-plan", (HttpRequest r) => Authed(s, r, (a, _) =>
        {
            if (a.PendingChange is null) return Refuse(409, "no_pending_change", "No change is scheduled.");
            a.PendingChange = null;
            return Results.Json(new { mode = "canceled" });
        }));

        g.MapPost("/billing/cancel", (HttpRequest r) => Authed(s, r, (a, _) =>
        {
            var now = DateTime.UtcNow;
            if (a.App is null || a.App.Canceling && now >= a.App.End) return Refuse(409, "no_subscription", "No subscription to cancel.");
            if (a.App.Canceling) return Refuse(409, "already_canceling", "The subscription already ends at the period end.");
            // A past-due subscription closes at once; otherwise it runs to the end of the paid period.
            var immediate = now >= a.App.End;
            foreach (var line in new[] { a.App, a.Ai }.OfType<Line>()) (line.Canceling, line.End) = (true, immediate ? now : line.End);
            a.PendingChange = null;
            return Results.Json(new { mode = immediate ? "immediate" : "period_end", endsAtUtc = a.App.End });
        }));

        g.MapPost("/billing/reactivate", (HttpRequest r) => Authed(s, r, (a, _) =>
        {
            if (a.App is null) return Refuse(409, "no_subscription", "No subscription.");
            if (!a.App.Canceling) return Refuse(409, "not_canceling", "The subscription is not ending.");
            if (!a.App.Alive(DateTime.UtcNow)) return Refuse(409, "subscription_not_active", "The subscription has already ended.");
            foreach (var line in new[] { a.App, a.Ai }.OfType<Line>()) line.Canceling = false;
            return Results.Json(new { renewsAtUtc = a.App.End });
        }));

        g.MapPost("/billing/resync", (HttpRequest r) => Authed(s, r, (a, _) =>
        {
            var opened = s.Checkouts.Values.Count(c => c.AccountId == a.Id);
            return Results.Json(opened == 0
                ? new { outcome = "up_to_date", detail = (string?)null }
                : new { outcome = "no_payment", detail = (string?)$"{opened} stand-in payment page(s) opened, none takes a payment" });
        }));
    }

    /// <summary>The next renewal: the app line plus the given AI tier, at the app line's period.</summary>
    public static long Renewal(Account a, string? aiTier) =>
        a.App is null ? 0 : Price(AppApi.Plan(a.App.Tier)!, a.App.Period) + (AppApi.Plan(aiTier) is { } ai ? Price(ai, a.App.Period) : 0);

    private static long Price(Plan p, string period) => period == "annual" ? p.Year : p.Month;

    private static IResult Checkout(Store s, HttpRequest r, Account a, JsonObject? body)
    {
        var now = DateTime.UtcNow;
        string kind = Str(body, "kind") ?? "", code = Str(body, "code") ?? "", period = Str(body, "period") ?? "monthly";
        if (ProfileGap(a) is { } missing) return missing;
        var country = (Str(body, "country") is { Length: > 0 } c ? c : a.Profile!.Value.Country).ToUpperInvariant();
        if (!Eea.Contains(country)) return Refuse(409, "country_not_supported", "Sales are limited to the EEA.");
        if (kind == "topup")
        {
            if (AppApi.Packs.FirstOrDefault(p => p.Code == code) is not { } pack) return Refuse(400, "not_purchasable", "No such pack.");
            if (a.Ai is not { Canceling: false } ai || !ai.Alive(now)) return Refuse(409, "topup_requires_paid_ai", "Top-ups need a paid AI plan.");
            return Results.Json(new { url = Link(s, r, a, pack.Name, pack.Price) });
        }
        if (kind != "subscription") return Refuse(400, "invalid_kind", "Unknown checkout kind.");
        if (period is not ("monthly" or "annual")) return Refuse(400, "invalid_period", "Unknown billing period.");
        var (main, aiCode) = (AppApi.Plan(code), Str(body, "aiCode"));
        var addOn = AppApi.Plan(aiCode);
        if (main is null || aiCode is not null && (addOn?.Line != "ai" || main.Line != "app")) return Refuse(400, "not_purchasable", "No such plan.");
        var basket = new[] { main, addOn }.OfType<Plan>().ToList();
        var appAlive = a.App?.Alive(now) == true;
        if (basket.Any(p => p.Line == "app") && appAlive || basket.Any(p => p.Line == "ai") && a.Ai?.Alive(now) == true)
            return Refuse(409, "already_subscribed", "Already subscribed; change the plan instead.");
        if (!appAlive && basket.All(p => p.Line != "app")) return Refuse(409, "app_required", "The AI plans need the app subscription.");
        var amount = basket.Sum(p => Price(p, period));
        if (a.Discount is { } d && a.App is null && now < d.RedeemBy) amount -= (long)Math.Round(amount * d.Percent / 100);
        return Results.Json(new { url = Link(s, r, a, string.Join(" + ", basket.Select(p => p.Name)) + $" ({period})", amount) });
    }

    private static IResult Summary(Account a, DateTime now)
    {
        var profile = a.Profile is { } p
            ? new { country = p.Country, fiscalCodeMasked = Mask(p.FiscalCode), fiscalCodeMissing = p.Country == "IT" && p.FiscalCode is null, firstName = p.First, lastName = p.Last, profileMissing = false }
            : null;
        if (a.App is not { } app || app.Canceling && now >= app.End) return Results.Json(new { hasSubscription = false, profile });
        var pastDue = !app.Canceling && now >= app.End;
        return Results.Json(new
        {
            hasSubscription = true, status = pastDue ? "past_due" : "active", canceling = app.Canceling,
            cancelAtUtc = app.Canceling ? app.End : (DateTime?)null, periodEndUtc = app.End,
            pendingChange = a.PendingChange is { } pc ? new { tier = pc.Tier, effectiveAtUtc = pc.At, renewalTotalCents = Renewal(a, pc.Tier) } : null,
            card = (object?)null,
            openInvoice = pastDue ? new { amountDueCents = Renewal(a, a.Ai?.Tier), currency = "eur", hostedInvoiceUrl = (string?)null } : null,
            profile,
        });
    }

    private static IResult? ChangeGap(Account a, string? code, DateTime now)
    {
        if (a.App is null || a.Ai is null || !a.Ai.Alive(now)) return Refuse(409, "no_subscription", "No AI subscription to change.");
        if (a.App.Canceling) return Refuse(409, "subscription_canceling", "The subscription is ending.");
        if (!a.App.Alive(now)) return Refuse(409, "subscription_not_active", "The subscription is not active.");
        if (AppApi.Plan(code) is not { Line: "ai" } target) return Refuse(400, "not_purchasable", "No such AI plan.");
        if (target.Code == a.Ai.Tier) return Refuse(409, "same_tier", "Already on this plan.");
        return a.PendingChange is null ? null : Refuse(409, "pending_change", "A change is already scheduled.");
    }

    private static IResult? ProfileGap(Account a) =>
        a.Profile is not { } p ? Refuse(409, "billing_profile_required", "A billing profile is required.")
        : p.Country == "IT" && p.FiscalCode is null ? Refuse(409, "fiscal_code_required", "The fiscal code is required.")
        : null;

    /// <summary>A stand-in payment page for <paramref name="what"/>; it never takes the payment.</summary>
    private static string Link(Store s, HttpRequest r, Account a, string what, long amountCents)
    {
        var c = new Checkout(Guid.NewGuid().ToString("N"), a.Id, what, amountCents);
        s.Checkouts[c.Id] = c;
        Console.WriteLine($"[stand-in billing] payment page for {a.Email}: {what}, {amountCents / 100m:0.00} EUR (no payment is taken)");
        return $"{r.Scheme}://{r.Host}/billing/page/{c.Id}";
    }

    private static string Mask(string? fiscal) => fiscal is null ? "" : fiscal[..3] + new string('*', fiscal.Length - 7) + fiscal[^4..];
}
