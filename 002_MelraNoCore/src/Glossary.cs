using System.Collections.Generic;
using MelraNo.Core.Hands;

namespace MelraNo.Core;

/// <summary>
/// Catalogo di mappe termine → chiave di tooltip.
///
/// Le chiavi sono *nomi* di tooltip: la traduzione resta lato UI, questo layer non la
/// conosce — il Core resta agnostico alla presentazione.
/// </summary>
public static class Glossary
{
    // ---- metriche (codice metrica → chiave, una chiave per codice)
    private static readonly Dictionary<string, string> MetricTips = new(System.StringComparer.Ordinal)
    {
        ["VPIP"] = "glossary.metric.vpip",
        ["PFR"] = "glossary.metric.pfr",
        ["PREFLOP_GAP"] = "glossary.metric.preflop_gap",
        ["THREE_BET"] = "glossary.metric.three_bet",
        ["FOLD_TO_THREE_BET"] = "glossary.metric.fold_to_three_bet",
        ["CBET_FLOP"] = "glossary.metric.cbet_flop",
        ["FOLD_TO_CBET_FLOP"] = "glossary.metric.fold_to_cbet_flop",
        ["WTSD"] = "glossary.metric.wtsd",
    };

    // ---- posizioni (codice posizione → chiave)
    private static readonly Dictionary<string, string> PositionTips = new(System.StringComparer.Ordinal)
    {
        ["UTG"] = "glossary.position.utg",
        ["UTG+1"] = "glossary.position.utg1",
        ["UTG+2"] = "glossary.position.utg2",
        ["MP"] = "glossary.position.mp",
        ["HJ"] = "glossary.position.hj",
        ["CO"] = "glossary.position.co",
        ["BTN"] = "glossary.position.btn",
        ["SB"] = "glossary.position.sb",
        ["BB"] = "glossary.position.bb",
    };

    // ---- KPI strip (le card delle pagine stat)
    public const string KpiPnl = "glossary.kpi.pnl";
    /// <summary>
    /// These are referenced directly by the UI rather than looked up, so renaming a value changes
    /// the key the interface must translate.
    /// </summary>
    public const string KpiWinrate = "glossary.kpi.winrate";
    public const string KpiProfitFactor = "glossary.kpi.profit_factor";
    public const string KpiHands = "glossary.kpi.hands";
    public const string KpiShowdown = "glossary.kpi.showdown";
    public const string KpiProfile = "glossary.kpi.profile";
    public const string KpiPnlCumulative = "glossary.kpi.pnl_cumulative";

    // ---- bankroll
    public const string Movimenti = "glossary.bankroll.movements";

    /// <summary>Chiave tooltip per un codice metrica; stringa vuota se la metrica è
    /// sconosciuta (il chiamante decide se mostrare il tooltip).</summary>
    public static string Metric(string code) =>
        MetricTips.GetValueOrDefault(code, "");

    /// <summary>Chiave tooltip per un codice posizione; stringa vuota se sconosciuto.</summary>
    public static string Position(string pos) =>
        PositionTips.GetValueOrDefault(pos, "");

    // ---- tipi di mano eroe: `glossary.hand_type.*`
    public static string HandType(HeroHandType t) => t switch
    {
        HeroHandType.Value => "glossary.hand_type.value",
        HeroHandType.Bluff => "glossary.hand_type.bluff",
        HeroHandType.SemiBluff => "glossary.hand_type.semi_bluff",
        HeroHandType.FoldPre => "glossary.hand_type.fold_pre",
        HeroHandType.CallDown => "glossary.hand_type.call_down",
        HeroHandType.Cooler => "glossary.hand_type.cooler",
        _ => "",
    };

    /// <summary>Tutte le chiavi del glossario.</summary>
    public static IReadOnlyList<string> AllKeys()
    {
        // Order of the result: metric keys, then position keys, then hand-type keys in enum order,
        // then the KPI and bankroll constants. Dictionary enumeration order is not guaranteed by
        // contract, so callers should not depend on position within the first two groups.
        var keys = new List<string>();
        keys.AddRange(MetricTips.Values);
        keys.AddRange(PositionTips.Values);
        // Walking the enum picks up new HeroHandType members automatically; a member without a
        // switch arm maps to "" and is skipped below, so its key never appears here.
        foreach (var t in System.Enum.GetValues<HeroHandType>())
        {
            var k = HandType(t);
            // The empty string marks an unknown type and is not a real key, so it must never enter
            // the list.
            if (k.Length > 0) keys.Add(k);
        }
        // Constants declared outside the dictionaries and the switch are listed by hand; a new KPI
        // constant stays absent from AllKeys until it is added here.
        keys.AddRange(
        [
            KpiPnl, KpiWinrate, KpiProfitFactor, KpiHands, KpiShowdown, KpiProfile,
            KpiPnlCumulative, Movimenti,
        ]);
        return keys;
    }
}
