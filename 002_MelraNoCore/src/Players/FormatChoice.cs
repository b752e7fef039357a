namespace MelraNo.Core.Players;

/// <summary>Quale formato di un giocatore mostrare per primo: quello con più mani.</summary>
public static class FormatChoice
{
    /// <summary>Le mani contate in un formato: le occasioni di VPIP, una per mano giocata.</summary>
    public static int Hands(FormatCounters counters) =>
        counters.Counters.TryGetValue("VPIP", out var vpip) ? vpip.Opp : 0;

    /// <summary>Il formato con più mani (a pari mani, il primo); <c>null</c> se non ce n'è.</summary>
    public static FormatCounters? Primary(IReadOnlyList<FormatCounters> formats) =>
        formats.Count == 0 ? null : formats.Aggregate((best, f) => Hands(f) > Hands(best) ? f : best);
}
