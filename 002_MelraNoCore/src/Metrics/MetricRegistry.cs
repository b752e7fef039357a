using MelraNo.Core.Hands;

namespace MelraNo.Core.Metrics;

/// <summary>Le statistiche di un giocatore in una mano: per ogni codice se ne ha avuto l'occasione e se l'ha fatto.</summary>
public sealed class MetricRegistry
{
    /// <summary>
    /// Un contatore per ogni codice. VPIP/PFR/PREFLOP_GAP: occasione ogni mano in cui agisce preflop (i bui messi
    /// non sono un'azione); fatto se mette soldi di sua scelta / se rilancia / se entra senza rilanciare. THREE_BET:
    /// occasione quando agisce davanti a un solo rilancio altrui; fatto se rilancia. FOLD_TO_THREE_BET: occasione
    /// quando chi ha aperto rilanciando si trova davanti un secondo rilancio; fatto se passa. CBET_FLOP: l'ultimo
    /// rilanciante preflop vede il flop e nessuno ha puntato prima di lui; fatto se punta. FOLD_TO_CBET_FLOP: la prima
    /// risposta di chi vede il flop alla c-bet, prima di ogni rilancio; fatto se passa. WTSD: occasione se vede il
    /// flop; fatto se arriva allo showdown.
    /// </summary>
    public IReadOnlyDictionary<string, MetricCounter> CalcAll(HandModel hand, string player)
    {
        var preflop = HandDerivations.Walk(hand.Actions.Preflop).ToList();
        var mine = preflop.Where(x => x.Action.Player == player && x.Action.Action != ActionType.Post).ToList();
        var acted = mine.Count > 0;
        var vpip = mine.Any(x => x.Action.Action is ActionType.Call or ActionType.Bet or ActionType.Raise or ActionType.AllIn);
        var pfr = mine.Any(x => x.Aggressive);

        bool threeOpp = false, threeBet = false, foldOpp = false, folded = false;
        var raises = 0;
        string? opener = null, lastAggressor = null;
        foreach (var (a, aggressive) in preflop)
        {
            if (a.Player == player && a.Action != ActionType.Post)
            {
                if (raises == 1 && opener != player && !threeOpp) { threeOpp = true; threeBet = aggressive; }
                else if (raises == 2 && opener == player && !foldOpp) { foldOpp = true; folded = a.Action == ActionType.Fold; }
            }
            if (aggressive) { raises++; opener ??= a.Player; lastAggressor = a.Player; }
        }

        var saw = HandDerivations.SawFlop(hand, player);
        bool cbetOpp = false, cbet = false, facedOpp = false, foldedToCbet = false;
        if (saw && lastAggressor is not null)
        {
            int bets = 0;
            bool aggressorActed = false, cbetMade = false, answered = false;
            foreach (var (a, aggressive) in HandDerivations.Walk(hand.Actions.Flop))
            {
                if (a.Player == lastAggressor && !aggressorActed)
                {
                    aggressorActed = true;
                    if (a.Player == player) { cbetOpp = bets == 0; cbet = cbetOpp && aggressive; }
                    cbetMade = bets == 0 && aggressive;
                }
                else if (a.Player == player && cbetMade && !answered)
                {
                    answered = true;
                    if (bets == 1) { facedOpp = true; foldedToCbet = a.Action == ActionType.Fold; }
                }
                if (aggressive) bets++;
            }
        }

        return new Dictionary<string, MetricCounter>(StringComparer.Ordinal)
        {
            ["VPIP"] = Counter(acted, vpip),
            ["PFR"] = Counter(acted, pfr),
            ["PREFLOP_GAP"] = Counter(acted, vpip && !pfr),
            ["THREE_BET"] = Counter(threeOpp, threeBet),
            ["FOLD_TO_THREE_BET"] = Counter(foldOpp, folded),
            ["CBET_FLOP"] = Counter(cbetOpp, cbet),
            ["FOLD_TO_CBET_FLOP"] = Counter(facedOpp, foldedToCbet),
            ["WTSD"] = Counter(saw, saw && HandDerivations.WentToShowdown(hand, player)),
        };
    }

    private static MetricCounter Counter(bool opportunity, bool done) => new(opportunity && done ? 1 : 0, opportunity ? 1 : 0);
}
