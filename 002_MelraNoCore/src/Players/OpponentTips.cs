/*
 * Turns an opponent's counters into tips: each rule rounds its metric to a percentage and compares
 * it with a fixed line, using only metrics with at least 30 opportunities; tips keep rule order,
 * and if none match, a single balanced tip comes back.
 */
namespace MelraNo.Core.Players;

/// <summary>
/// Consigli contro un avversario dalle sue statistiche: ogni regola scatta solo con un campione che
/// ha già un colore (<see cref="StatReliability.HasTone"/>). Senza statistiche: un solo consiglio, servono più mani.
/// </summary>
public static class OpponentTips
{
    private static readonly (string Metric, bool High, int Line, TipTone Tone, string Code)[] Rules =
    [
        ("VPIP", true, 40, TipTone.Good, "opponents.tip.vpip_loose"),
        ("VPIP", false, 15, TipTone.Bad, "opponents.tip.vpip_tight"),
        ("PREFLOP_GAP", true, 20, TipTone.Good, "opponents.tip.passive"),
        ("THREE_BET", true, 10, TipTone.Bad, "opponents.tip.three_bet_high"),
        ("FOLD_TO_THREE_BET", true, 65, TipTone.Good, "opponents.tip.fold_to_three_bet_high"),
        ("CBET_FLOP", true, 75, TipTone.Bad, "opponents.tip.cbet_high"),
        ("FOLD_TO_CBET_FLOP", true, 60, TipTone.Good, "opponents.tip.fold_to_cbet_high"),
        ("WTSD", true, 35, TipTone.Good, "opponents.tip.wtsd_high"),
    ];

    public static IReadOnlyList<OpponentTip> Build(FormatCounters? counters)
    {
        if (counters is null) return [new(TipTone.Neutral, "•", "opponents.tip.no_sample", [])];
        var tips = new List<OpponentTip>();
        foreach (var r in Rules)
        {
            if (!counters.Counters.TryGetValue(r.Metric, out var c) || !StatReliability.HasTone(c.Opp, false)) continue;
            // Opp is at least 30 here, so there is no division by zero; 13 of 20 gives 65, and
            // 12.5 rounds up to 13.
            var pct = (int)Math.Round(100.0 * c.Num / c.Opp, MidpointRounding.AwayFromZero);
            // High rules fire at or above the line, low ones at or below it: a VPIP of 15 yields
            // vpip_tight.
            if (r.High ? pct >= r.Line : pct <= r.Line)
                tips.Add(new(r.Tone, r.Tone == TipTone.Good ? "▲" : "▼", r.Code, [pct]));
        }
        return tips.Count > 0 ? tips : [new(TipTone.Neutral, "•", "opponents.tip.balanced", [])];
    }
}
