// Stand-in for the AI analysis service (/analyze): the answer is computed from the hand text it is sent, and charged to the credit ledger /me/credits reads.
using System.Globalization;
using System.Text.Json.Nodes;
using System.Text.RegularExpressions;
using static MelraNo.Stubs.Http;

namespace MelraNo.Stubs;

internal static class Analysis
{
    private const string SystemPrompt = "You review one no-limit hold'em hand from the hero's seat and say where the hero's decisions could improve.";

    private sealed record Hand(int Count, string Id, string? Hero, int BbCents, List<(string Name, int At)> Streets, List<(string Street, string Player, string Act)> Actions);

    public static void Map(RouteGroupBuilder g, Store s)
    {
        g.MapPost("/analyze", (HttpRequest r, JsonObject? body) => Authed(s, r, (a, _) => Analyze(s, a, body ?? new JsonObject())));

        g.MapGet("/analyze/requests/{id:guid}", (Guid id, HttpRequest r) => Authed(s, r, (a, _) => Results.Json(
            !a.Analyses.TryGetValue(id, out var x) ? Outcome("Unknown") : x.Acked ? Outcome("Delivered") : x.Body)));

        g.MapPost("/analyze/requests/{id:guid}/ack", (Guid id, HttpRequest r) => Authed(s, r, (a, _) =>
        {
            if (!a.Analyses.TryGetValue(id, out var x)) return Refuse(404, "not_found", "No such request.");
            a.Analyses[id] = (x.Body, true);
            return Results.Json(new { acked = true });
        }));
    }

    private static IResult Analyze(Store s, Account a, JsonObject body)
    {
        var now = DateTime.UtcNow;
        var promptOnly = body["promptOnly"]?.GetValue<bool>() == true;
        Guid? requestId = Guid.TryParse(Str(body, "requestId"), out var rid) ? rid : null;
        if (requestId is { } known && a.Analyses.TryGetValue(known, out var prior))
            return Results.Json(prior.Acked ? Outcome("Delivered") : prior.Body);
        var depth = Str(body, "depth") ?? "";
        if (!s.DepthCosts.TryGetValue(depth, out var cost)) return Refuse(400, "unknown_depth", $"Unknown depth '{depth}'.");

        var trial = a.App is null;
        if (!promptOnly && !(trial ? a.InTrial(now) : a.App!.Alive(now))) return Results.Json(Outcome("SubscriptionRequired"));
        if (!promptOnly && !trial && a.Ai?.Alive(now) != true) return Results.Json(Outcome("AiSubscriptionRequired"));

        var h = Read(Str(body, "rawHand") ?? "");
        if (h.Count == 0) return Results.Json(Outcome("InvalidHand"));
        if (h.Count > 1) return Results.Json(new JsonObject { ["outcome"] = "MultipleHands", ["handCount"] = h.Count });
        if (h.Hero is null || h.Actions.All(x => x.Player != h.Hero)) return Results.Json(Outcome("NoHeroDecision"));
        var stake = h.BbCents > 0 ? "NL" + h.BbCents : "NL?";
        if (!promptOnly && !trial && AppApi.Plan(a.Ai!.Tier)?.Ceiling is { } ceiling && h.BbCents > ceiling)
            return Results.Json(new JsonObject { ["outcome"] = "OverStakeCeiling", ["stakeLevel"] = stake });

        var facts = Facts(h, stake, body);
        var prompt = new JsonObject { ["system"] = SystemPrompt, ["user"] = facts, ["combined"] = SystemPrompt + "\n\n" + facts };
        if (promptOnly) return Results.Json(new JsonObject { ["outcome"] = "PromptOnly", ["prompt"] = prompt });

        // The plan's credits go first, then the top-up.
        var plafond = a.PlafondNow(now);
        if (plafond + a.Topup < cost)
            return Results.Json(new JsonObject
            {
                ["outcome"] = trial ? "TrialMicroLimit" : "InsufficientCredits",
                ["credits"] = new JsonObject { ["charged"] = 0, ["balance"] = plafond + a.Topup, ["required"] = cost },
            });
        var fromPlafond = Math.Min(plafond, cost);
        (a.Plafond, a.Topup) = (plafond - fromPlafond, a.Topup - (cost - fromPlafond));

        var result = new JsonObject
        {
            ["outcome"] = "Ok", ["analysis"] = Review(h, stake), ["handId"] = h.Id, ["stakeLevel"] = stake, ["band"] = Band(h.BbCents),
            ["depth"] = depth, ["model"] = "stand-in-rules", ["prompt"] = prompt, ["handCount"] = 1,
            ["credits"] = new JsonObject
            {
                ["charged"] = cost, ["balance"] = a.Plafond + a.Topup, ["plafond"] = a.Plafond, ["topup"] = a.Topup, ["periodEndUtc"] = a.CreditsEnd,
            },
        };
        if (requestId is { } id) a.Analyses[id] = (result, false);
        Console.WriteLine($"[stand-in analysis] {a.Email}: hand {h.Id} {stake}, charged {cost}, balance {a.Plafond + a.Topup}");
        return Results.Json(result);
    }

    private static JsonObject Outcome(string outcome) => new() { ["outcome"] = outcome };

    /// <summary>Reads a PokerStars text hand or an iPoker XML hand: hand count, id, hero, big blind, streets and actions.</summary>
    private static Hand Read(string text)
    {
        var xml = text.Contains("<game", StringComparison.Ordinal);
        var count = xml ? Regex.Matches(text, @"<game\b").Count : Regex.Matches(text, @"^.*Hand #\d+", RegexOptions.Multiline).Count;
        var id = Regex.Match(text, xml ? "gamecode=\"(\\d+)\"" : @"Hand #(\d+)").Groups[1].Value;
        var hero = Regex.Match(text, xml ? "<nickname>([^<]+)</nickname>" : @"Dealt to (.+?) \[") is { Success: true } m ? m.Groups[1].Value : null;
        var bb = Regex.Match(text, xml ? @"<bigblind>\D*([\d.,]+)" : @"\(\D?[\d.]+/\D?([\d.]+)");
        var bbCents = bb.Success && decimal.TryParse(bb.Groups[1].Value.Replace(',', '.'), CultureInfo.InvariantCulture, out var v) ? (int)Math.Round(v * 100) : 0;
        var streets = new List<(string Name, int At)> { ("preflop", 0) };
        streets.AddRange(Regex.Matches(text, xml ? "<round no=\"([2-4])\"" : @"\*\*\* (FLOP|TURN|RIVER) \*\*\*")
            .Select(x => (x.Groups[1].Value switch { "2" or "FLOP" => "flop", "3" or "TURN" => "turn", _ => "river" }, x.Index)));
        var actions = Regex.Matches(text, xml ? "<action [^>]*player=\"([^\"]+)\"[^>]*type=\"(0|3|4|5|7|23)\"" : @"^(.+?): (folds|checks|calls|bets|raises)", RegexOptions.Multiline)
            .Select(x => (streets.Last(st => st.At <= x.Index).Name, x.Groups[1].Value, x.Groups[2].Value switch
            {
                "0" => "folds", "3" => "calls", "4" => "checks", "5" => "bets", "7" => "goes all-in", "23" => "raises", var act => act,
            })).ToList();
        return new Hand(count, id, hero, bbCents, streets, actions);
    }

    /// <summary>The hand as facts for the prompt: stake, streets, every action, and the counters the client sent.</summary>
    private static string Facts(Hand h, string stake, JsonObject body)
    {
        static string Counters(JsonNode? c) => c is JsonObject o && o.Count > 0
            ? string.Join(", ", o.Select(m => $"{m.Key} {m.Value?["num"]}/{m.Value?["opp"]}"))
            : "none";
        var villains = body["villains"] as JsonObject ?? new JsonObject();
        return $"Hand {h.Id}, {stake}, format {Str(body, "countersFormat") ?? "unknown"}, hero {h.Hero}.\n"
            + $"Streets: {string.Join(", ", h.Streets.Select(x => x.Name))}.\n"
            + $"Actions: {string.Join("; ", h.Actions.Select(x => $"{x.Street} {x.Player} {x.Act}"))}.\n"
            + $"Hero counters: {Counters(body["heroCounters"])}.\n"
            + string.Concat(villains.Select(x => $"{x.Key} counters: {Counters(x.Value)}.\n"));
    }

    /// <summary>A rule-based review: the hero's line street by street and how aggressive it was.</summary>
    private static string Review(Hand h, string stake)
    {
        var mine = h.Actions.Where(x => x.Player == h.Hero).ToList();
        var aggressive = mine.Count(x => x.Act is "bets" or "raises" or "goes all-in");
        var perStreet = h.Streets.Select(st => (st.Name, All: h.Actions.Count(x => x.Street == st.Name), Hero: mine.Where(x => x.Street == st.Name).Select(x => x.Act).ToList()));
        var line = string.Join("; ", perStreet.Select(p => $"{p.Name}: {p.All} actions, hero {(p.Hero.Count == 0 ? "did not act" : string.Join(" then ", p.Hero))}"));
        var verdict = mine[^1].Act == "folds" ? $"The hero gave up the pot on the {mine[^1].Street}."
            : aggressive * 2 >= mine.Count ? "The hero kept the initiative with bets and raises." : "The hero played mostly passively, calling and checking.";
        return $"Hand {h.Id} at {stake} ({Band(h.BbCents)} stakes), {h.Actions.Select(x => x.Player).Distinct().Count()} players acting over "
            + $"{h.Streets.Count} street(s). {h.Hero} made {mine.Count} decision(s), {aggressive} aggressive ({aggressive * 100 / mine.Count}%). "
            + $"{line}. {verdict}";
    }

    private static string Band(int bbCents) => bbCents switch { <= 5 => "micro", <= 25 => "low", <= 100 => "mid", _ => "high" };
}
