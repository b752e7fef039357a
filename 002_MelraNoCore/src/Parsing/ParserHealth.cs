namespace MelraNo.Core.Parsing;

/// <summary>Il giudizio sulla lettura di un import, dalle mani lette e dai blocchi illeggibili.</summary>
public static class ParserHealth
{
    /// <summary>Nessun blocco illeggibile: sano. Illeggibili almeno quanti le mani lette: critico. Altrimenti degradato.</summary>
    public static ParserHealthVerdict Evaluate(int handsRead, int blocksUnreadable) =>
        blocksUnreadable <= 0 ? ParserHealthVerdict.Healthy
        : blocksUnreadable >= handsRead ? ParserHealthVerdict.Critical
        : ParserHealthVerdict.Degraded;
}
