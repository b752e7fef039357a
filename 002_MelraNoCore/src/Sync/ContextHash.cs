namespace MelraNo.Core.Sync;

/// <summary>La scaletta dei livelli NL per cui si tengono statistiche e consigli, dal più basso.</summary>
public static class ContextHash
{
    public static IReadOnlyList<string> NlLadder { get; } = ["NL2", "NL5", "NL10", "NL25", "NL50", "NL100"];
}
