// Stand-in for the app API (plans, entitlement, credits, referral codes, support, withdrawal, export, deletion, client version).
using System.Security.Cryptography;
using System.Text;
using System.Text.Json.Nodes;
using static MelraNo.Stubs.Http;

namespace MelraNo.Stubs;

public sealed record Plan(string Code, string Line, string Name, int? Ceiling, long? Grant, int Month, int Year, int Sort, string Accent);

public sealed record Pack(string Code, string Name, long Credits, int Price, int Sort);

internal static class AppApi
{
    /// <summary>Grants and packs in credits, five to a standard analysis as the app counts them (PurchaseMailComposer.Analyses).</summary>
    public static readonly Plan[] Plans =
    [
        new("app", "app", "PokerImprove", null, null, 990, 9900, 0, "app"),
        new("ia_nl2", "ai", "Bronze", 2, 300, 200, 2000, 1, "bronze"),
        new("ia_nl5", "ai", "Silver", 5, 450, 500, 5000, 2, "silver"),
        new("ia_nl10", "ai", "Gold", 10, 600, 1000, 10000, 3, "gold"),
        new("ia_nl25", "ai", "Diamond", 25, 750, 2500, 25000, 4, "diamond"),
        new("ia_nl50", "ai", "Challenger", 50, 900, 5000, 50000, 5, "challenger"),
    ];

    public static readonly Pack[] Packs = [new("pack_10", "10 analyses", 50, 500, 1), new("pack_30", "30 analyses", 150, 1200, 2)];

    private const int SupportCap = 5, SupportGlobalCap = 200;

    /// <summary>How recent a password sign-in must be for deletion and proof-requiring withdrawals.</summary>
    private static readonly TimeSpan ProofWindow = TimeSpan.FromMinutes(5);

    public static Plan? Plan(string? code) => Plans.FirstOrDefault(p => p.Code == code);

    public static void Map(RouteGroupBuilder g, Store s)
    {
        g.MapGet("/plans", (HttpRequest r) => Authed(s, r, (_, _) => Results.Json(new
        {
            plans = Plans.Select(p => new
            {
                code = p.Code, line = p.Line, displayName = p.Name, stakeCeilingCents = p.Ceiling, monthlyCreditGrant = p.Grant,
                priceMonthCents = p.Month, priceYearCents = p.Year, sortOrder = p.Sort, accent = p.Accent,
            }),
        })));

        g.MapGet("/me/entitlement", (HttpRequest r) => Authed(s, r, (a, _) => Results.Json(Entitlement(a, DateTime.UtcNow))));

        g.MapGet("/me/credits", (HttpRequest r) => Authed(s, r, (a, _) =>
        {
            var plafond = a.PlafondNow(DateTime.UtcNow);
            return Results.Json(new
            {
                balance = new { total = plafond + a.Topup, plafond, topup = a.Topup, periodEndUtc = a.CreditsEnd, plafondGranted = a.PlafondGranted },
                packs = Packs.Select(p => new { code = p.Code, displayName = p.Name, credits = p.Credits, priceCents = p.Price, sortOrder = p.Sort, accent = (string?)null }),
                depthCosts = s.DepthCosts,
            });
        }));

        g.MapPost("/referral-code/check", (JsonObject? body) => Results.Json(s.ReferralOwner(Str(body, "code")) is null
            ? new { valid = false }
            : (object)new { valid = true, discountPercent = Store.DiscountPercent, redeemWithinDays = Store.DiscountDays }));

        g.MapPost("/me/referral-code", (HttpRequest r, JsonObject? body) => Authed(s, r, (a, _) =>
        {
            var owner = s.ReferralOwner(Str(body, "code"));
            // Refusals are answered as outcomes: the client reads only a 2xx answer's outcome.
            if (owner is null) return Results.Json(new { outcome = "unknown_code", code = (string?)null });
            if (owner == a) return Results.Json(new { outcome = "self_code", code = (string?)owner.ReferralCode });
            if (a.App is not null) return Results.Json(new { outcome = "already_purchased", code = owner.ReferralCode });
            if (a.Discount is { } d) return Results.Json(new { outcome = "already_resolved", code = d.Code });
            a.Discount = (Store.DiscountPercent, DateTime.UtcNow.AddDays(Store.DiscountDays), owner.ReferralCode);
            return Results.Json(new { outcome = "resolved", code = owner.ReferralCode });
        }));

        g.MapPost("/support/message", (HttpRequest r, JsonObject? body) => Authed(s, r, (a, _) =>
        {
            var now = DateTime.UtcNow;
            var subject = Str(body, "subject")?.Trim() ?? "";
            if (subject.Length == 0 || string.IsNullOrWhiteSpace(Str(body, "message"))) return Refuse(400, "validation", "Subject and message are required.");
            var used = a.Support.Count(m => m.At > now.AddDays(-1));
            if (used >= SupportCap) return Results.Json(new { used24h = used, cap = SupportCap, reason = "account" }, statusCode: 429);
            s.SupportAll.RemoveAll(t => t <= now.AddDays(-1));
            if (s.SupportAll.Count >= SupportGlobalCap)
                return Results.Json(new { used24h = s.SupportAll.Count, cap = SupportGlobalCap, reason = "global" }, statusCode: 429);
            a.Support.Add((now, (JsonObject)body!.DeepClone()));
            s.SupportAll.Add(now);
            Console.WriteLine($"[stand-in support] from {a.Email} [{Str(body, "category")}]: {subject}");
            Console.WriteLine($"[stand-in mail] support receipt to {a.Email}: \"{subject}\"");
            return Results.Json(new { outcome = "accepted", used24h = used + 1, cap = SupportCap, confirmationSent = true });
        }));

        g.MapGet("/me/withdrawal", (HttpRequest r) => Authed(s, r, (a, _) => Results.Json(new
        {
            email = a.Email,
            contracts = Contracts(a, DateTime.UtcNow).Select(c => new
            {
                kind = c.Kind, reference = c.Ref, concludedAtUtc = c.At, lastDay = LastDay(c.At).ToString("yyyy-MM-dd"),
                amountCents = c.Amount, currency = c.Amount is null ? null : "eur", statementTemplate = c.Template,
                proofRequired = c.Proof, consequences = c.Consequences,
            }),
        })));

        g.MapPost("/me/withdrawal", (HttpRequest r, JsonObject? body) => Authed(s, r, (a, session) =>
        {
            var now = DateTime.UtcNow;
            var key = Str(body, "kind") + "|" + Str(body, "reference");
            if (a.Withdrawals.TryGetValue(key, out var done))
                return Results.Json(new { submittedAtUtc = done.At, effect = done.Effect, alreadySubmitted = true, purgeAfterUtc = done.Purge });
            var c = Contracts(a, now).FirstOrDefault(x => x.Kind + "|" + x.Ref == key);
            if (c.Kind is null) return Refuse(409, "not_withdrawable", "No open withdrawal window for this contract.");
            if (c.Kind != "registration" && string.IsNullOrWhiteSpace(Str(body, "name"))) return Refuse(400, "name_required", "The name is required.");
            if (c.Proof && now - session.AuthTime > ProofWindow) return Results.Json(new { error = "identity_proof_required" }, statusCode: 401);
            string effect;
            if (c.Kind == "registration")
            {
                s.Close(a, now);
                effect = "account_closing";
            }
            else
            {
                foreach (var line in new[] { a.App, a.Ai }.OfType<Line>()) (line.End, line.Canceling) = (now, true);
                (a.Plafond, a.PendingChange) = (0, null);
                effect = "subscription_closed";
            }
            a.Withdrawals[key] = (now, effect, a.PurgeAfter);
            Console.WriteLine($"[stand-in mail] withdrawal receipt to {a.Email}: {c.Kind} {c.Ref} -> {effect}");
            return Results.Json(new { submittedAtUtc = now, effect, alreadySubmitted = false, purgeAfterUtc = a.PurgeAfter });
        }));

        g.MapGet("/me/export", (HttpRequest r) => Authed(s, r, (a, _) =>
        {
            var now = DateTime.UtcNow;
            if (a.LastExport is { } last && now < last.AddDays(1)) return Results.Json(new { retryAfter = last.AddDays(1).ToString("O") }, statusCode: 429);
            a.LastExport = now;
            return Results.Json(new
            {
                exportedAtUtc = now,
                account = new { id = a.Id, email = a.Email, createdAtUtc = a.CreatedAt, confirmedAtUtc = a.ConfirmedAt, referralCode = a.ReferralCode, metadata = a.Meta },
                entitlement = Entitlement(a, now),
                credits = new { plafond = a.PlafondNow(now), topup = a.Topup, periodEndUtc = a.CreditsEnd },
                billingProfile = a.Profile is { } p ? new { country = p.Country, fiscalCode = p.FiscalCode, firstName = p.First, lastName = p.Last } : null,
                supportMessages = a.Support.Select(m => new { receivedAtUtc = m.At, message = m.Body }),
                withdrawals = a.Withdrawals.Select(w => new { contract = w.Key, submittedAtUtc = w.Value.At, effect = w.Value.Effect }),
                analyses = a.Analyses.Values.Select(x => x.Body),
                tables = Rest.OwnRows(s, a.Id),
            });
        }));

        g.MapDelete("/me/account", (HttpRequest r) => Authed(s, r, (a, session) =>
        {
            var now = DateTime.UtcNow;
            if (now - session.AuthTime > ProofWindow) return Results.Json(new { error = "identity_proof_required" }, statusCode: 401);
            s.Close(a, now);
            Console.WriteLine($"[stand-in] deletion of {a.Email} requested; purge after {a.PurgeAfter:O}");
            return Results.Json(new { requestedAt = a.ClosingAt, purgeAfter = a.PurgeAfter });
        }));

        // The release this stand-in declares, with the SHA-256 of the files it serves for it.
        var package = Encoding.UTF8.GetBytes($"stand-in package {s.ReleaseVersion}\n");
        var setup = Encoding.UTF8.GetBytes($"stand-in setup {s.ReleaseVersion}\n");
        g.MapGet("/client-version", () => Results.Json(new
        {
            version = s.ReleaseVersion, packageSha256 = Hex(package), setupSha256 = Hex(setup), publishedAt = s.Started, signature = (string?)null,
        }));
        g.MapGet("/client-version/package", () => Results.Bytes(package, "application/octet-stream"));
        g.MapGet("/client-version/setup", () => Results.Bytes(setup, "application/octet-stream"));

        if (!s.TestRoutes) return;
        // Test-only (--Stub:TestRoutes=true): the one way an account becomes paid (with the invoice of the period), and the codes the stand-in "mailed".
        g.MapPost("/test/accounts/{id}/paid", (string id, JsonObject? body) =>
        {
            var period = Str(body, "period") ?? "monthly";
            var ai = Plan(Str(body, "ai"));
            if (!s.Accounts.TryGetValue(id, out var a)) return Refuse(404, "not_found", "No such account.");
            if (period is not ("monthly" or "annual") || Str(body, "ai") is not null && ai?.Line != "ai") return Refuse(400, "invalid", "Bad period or AI plan.");
            var now = DateTime.UtcNow;
            var end = period == "annual" ? now.AddYears(1) : now.AddMonths(1);
            a.App = new Line { Tier = "app", Period = period, Start = now, End = end };
            a.Ai = ai is null ? null : new Line { Tier = ai.Code, Period = period, Start = now, End = end };
            (a.Plafond, a.PlafondGranted, a.CreditsEnd) = (ai?.Grant ?? 0, ai?.Grant ?? 0, end);
            var what = string.Join(" + ", new[] { Plan("app"), ai }.OfType<Plan>().Select(p => p.Name)) + $" ({period})";
            a.Invoices.Add(new Invoice($"{a.Id[..8].ToUpperInvariant()}-{a.Invoices.Count + 1:D4}", now, what, Billing.Renewal(a, ai?.Code)));
            return Results.Json(new { id, app = "app", ai = ai?.Code, periodEndUtc = end });
        });
        g.MapGet("/test/codes/{email}", (string email) => s.ByEmail(email) is { } a
            ? Results.Json(a.Codes.ToDictionary(c => c.Key, c => c.Value.Code))
            : Refuse(404, "not_found", "No such account."));
        g.MapPost("/test/accounts/{id}/trial-ended", (string id) =>
        {
            if (!s.Accounts.TryGetValue(id, out var a)) return Refuse(404, "not_found", "No such account.");
            a.ConfirmedAt = DateTime.UtcNow.AddMonths(-1).AddDays(-1);
            return Results.Json(new { id, trialEndsAtUtc = a.TrialEnds });
        });
    }

    /// <summary>What the account may do now: the trial until it ends, then only lines that are paid through.</summary>
    public static object Entitlement(Account a, DateTime now)
    {
        var trial = a.App is null;
        var tracker = trial ? a.InTrial(now) : a.App!.Alive(now);
        var ai = tracker && (trial || a.Ai?.Alive(now) == true);
        return new
        {
            entitlement = new
            {
                trackerEnabled = tracker, aiEnabled = ai, aiStakeCeilingCents = !trial && ai ? Plan(a.Ai!.Tier)?.Ceiling : null,
                handCap = trial ? Store.TrialHands : (int?)null,
            },
            state = new
            {
                app = trial ? (object)new { tierCode = "free", status = "trial", billingPeriod = (string?)null, expiresAtUtc = (DateTime?)a.TrialEnds } : LineJson(a.App!, now),
                ai = a.Ai is null ? null : LineJson(a.Ai, now),
                trialEndsAtUtc = trial ? a.TrialEnds : (DateTime?)null,
            },
            pendingDiscount = trial && a.Discount is { } d && now < d.RedeemBy
                ? new { percent = d.Percent, duration = "once", months = (int?)null, redeemByUtc = d.RedeemBy }
                : null,
        };
    }

    private static object LineJson(Line l, DateTime now) =>
        new { tierCode = l.Tier, status = l.Status(now), billingPeriod = (string?)l.Period, expiresAtUtc = (DateTime?)l.End };

    /// <summary>The contracts still inside their withdrawal window and not yet withdrawn.</summary>
    private static IEnumerable<(string Kind, string Ref, DateTime At, long? Amount, string Template, bool Proof, string Consequences)> Contracts(Account a, DateTime now)
    {
        var all = new List<(string, string, DateTime, long?, string, bool, string)>();
        if (a.ConfirmedAt is { } c)
            all.Add(("registration", a.Id, c, null, $"Io, {{{{nome}}}}, recedo dal contratto di registrazione concluso il {c:yyyy-MM-dd}.", true,
                "L'account viene chiuso e i dati sui server sono eliminati dopo 30 giorni."));
        if (a.App is { } app)
            all.Add(("subscription", "sub-" + app.Start.Ticks, app.Start, Billing.Renewal(a, a.Ai?.Tier), $"Io, {{{{nome}}}}, recedo dall'abbonamento concluso il {app.Start:yyyy-MM-dd}.", false,
                "L'abbonamento termina subito e i crediti del piano sono revocati."));
        return all.Where(x => now < LastDay(x.Item3).AddDays(1).ToDateTime(TimeOnly.MinValue, DateTimeKind.Utc).AddHours(1)
            && !a.Withdrawals.ContainsKey(x.Item1 + "|" + x.Item2));
    }

    /// <summary>14 days from the conclusion read at +03:00, moved off a weekend, plus one working day.</summary>
    private static DateOnly LastDay(DateTime concludedUtc)
    {
        static DateOnly Working(DateOnly d) => d.DayOfWeek switch { DayOfWeek.Saturday => d.AddDays(2), DayOfWeek.Sunday => d.AddDays(1), _ => d };
        return Working(Working(DateOnly.FromDateTime(concludedUtc.AddHours(3)).AddDays(14)).AddDays(1));
    }

    private static string Hex(byte[] bytes) => Convert.ToHexString(SHA256.HashData(bytes)).ToLowerInvariant();
}
