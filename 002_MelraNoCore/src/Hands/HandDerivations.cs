namespace MelraNo.Core.Hands;

/// <summary>Quel che si legge di un giocatore dalle azioni della mano.</summary>
public static class HandDerivations
{
    /// <summary>Seduto, mai passato, e alla fine della mano almeno due giocatori erano ancora dentro.</summary>
    public static bool WentToShowdown(HandModel hand, string player)
    {
        var folded = Folded(hand);
        return hand.Seats.Any(s => s.Name == player) && !folded.Contains(player)
            && hand.Seats.Count(s => !folded.Contains(s.Name)) >= 2;
    }

    /// <summary>Seduto, non passato preflop, e il flop è uscito.</summary>
    public static bool SawFlop(HandModel hand, string player) =>
        hand.Board.Flop is { Count: 3 } && hand.Seats.Any(s => s.Name == player)
        && !hand.Actions.Preflop.Any(a => a.Player == player && a.Action == ActionType.Fold);

    /// <summary>
    /// Le azioni di un giro, ciascuna con se ha alzato la puntata più alta del giro: una puntata, un rilancio,
    /// o un all-in che supera quanto già messo dagli altri. I bui messi non alzano mai.
    /// </summary>
    internal static IEnumerable<(HandAction Action, bool Aggressive)> Walk(IReadOnlyList<HandAction> street)
    {
        var committed = new Dictionary<string, decimal>(StringComparer.Ordinal);
        foreach (var a in street)
        {
            var max = committed.Count == 0 ? 0 : committed.Values.Max();
            var after = committed[a.Player] = committed.GetValueOrDefault(a.Player) + (a.Amount ?? 0);
            yield return (a, a.Action is ActionType.Bet or ActionType.Raise || (a.Action == ActionType.AllIn && after > max));
        }
    }

    private static HashSet<string> Folded(HandModel hand) =>
        [.. new[] { hand.Actions.Preflop, hand.Actions.Flop, hand.Actions.Turn, hand.Actions.River }
            .SelectMany(s => s).Where(a => a.Action == ActionType.Fold).Select(a => a.Player)];
}
