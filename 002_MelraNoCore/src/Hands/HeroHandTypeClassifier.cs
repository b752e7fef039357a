using MelraNo.Core.Ai;

namespace MelraNo.Core.Hands;

/// <summary>Il tipo di mano che l'eroe ha giocato, dalla sua linea, dal suo punto e dal risultato.</summary>
public static class HeroHandTypeClassifier
{
    /// <summary>
    /// Passato preflop: FoldPre. Allo showdown: perso con un tris o meglio è Cooler; senza aver mai puntato
    /// o rilanciato dopo il flop è CallDown; altrimenti Value con un punto fatto, Bluff senza. Senza showdown,
    /// dall'ultima street in cui ha puntato o rilanciato: Value con un punto fatto, SemiBluff con un progetto
    /// al flop o al turn, Bluff senza; mano vinta preflop: Value; il resto CallDown.
    /// </summary>
    public static HeroHandType Classify(HandModel hand, long cents)
    {
        var hero = hand.Hero;
        if (hand.Actions.Preflop.Any(a => a.Player == hero && a.Action == ActionType.Fold)) return HeroHandType.FoldPre;
        var hole = hand.Seats.FirstOrDefault(s => s.Name == hero)?.CardsDealt.Where(HandEvaluator.IsValidCard).ToList() ?? [];
        var streets = new[] { hand.Actions.Flop, hand.Actions.Turn, hand.Actions.River };
        var lastBet = Array.FindLastIndex(streets, s => HandDerivations.Walk(s).Any(x => x.Aggressive && x.Action.Player == hero));
        if (HandDerivations.WentToShowdown(hand, hero))
        {
            var board = BoardUpTo(hand.Board, 2);
            if (cents < 0 && hole.Count > 0 && HandEvaluator.Evaluate([.. hole, .. board]).Category >= HandCategory.Trips) return HeroHandType.Cooler;
            if (lastBet < 0) return HeroHandType.CallDown;
            return Made(hole, board) ? HeroHandType.Value : HeroHandType.Bluff;
        }
        if (lastBet >= 0)
        {
            var board = BoardUpTo(hand.Board, lastBet);
            return Made(hole, board) ? HeroHandType.Value
                : lastBet < 2 && hole.Count > 0 && HandEvaluator.HasDraw(hole, board) ? HeroHandType.SemiBluff
                : HeroHandType.Bluff;
        }
        return hand.Board.Flop is null ? HeroHandType.Value : HeroHandType.CallDown;
    }

    /// <summary>Le carte dell'eroe fanno un punto migliore di quello del solo board.</summary>
    private static bool Made(IReadOnlyList<string> hole, IReadOnlyList<string> board) =>
        hole.Count > 0 && HandEvaluator.Evaluate([.. hole, .. board]).Category
            > (board.Count > 0 ? HandEvaluator.Evaluate(board).Category : HandCategory.HighCard);

    /// <summary>Il board fino alla street data (0 flop, 1 turn, 2 river).</summary>
    private static IReadOnlyList<string> BoardUpTo(Board board, int street) =>
        [.. board.Flop ?? [], .. street >= 1 && board.Turn is { } t ? [t] : Array.Empty<string>(), .. street >= 2 && board.River is { } r ? [r] : Array.Empty<string>()];
}
