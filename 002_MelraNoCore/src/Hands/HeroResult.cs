namespace MelraNo.Core.Hands;

/// <summary>Il risultato netto dell'eroe in una mano.</summary>
public static class HeroResult
{
    /// <summary>
    /// Vinto meno messo, in centesimi. Di quel che ha messo conta solo la parte coperta da un avversario:
    /// l'eccedenza sulla somma più alta messa da un altro è la puntata non chiamata che gli torna.
    /// </summary>
    public static long Cents(HandModel hand)
    {
        var put = new[] { hand.Actions.Preflop, hand.Actions.Flop, hand.Actions.Turn, hand.Actions.River }
            .SelectMany(s => s).GroupBy(a => a.Player, StringComparer.Ordinal)
            .ToDictionary(g => g.Key, g => g.Sum(a => a.Amount ?? 0), StringComparer.Ordinal);
        var mine = put.GetValueOrDefault(hand.Hero);
        var covered = put.Where(p => p.Key != hand.Hero).Select(p => p.Value).DefaultIfEmpty(0).Max();
        var won = hand.Showdown?.Winners.Where(w => w.Player == hand.Hero).Sum(w => w.Amount) ?? 0;
        return (long)Math.Round((won - Math.Min(mine, covered)) * 100, MidpointRounding.AwayFromZero);
    }
}
