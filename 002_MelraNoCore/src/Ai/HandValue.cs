namespace MelraNo.Core.Ai;

/// <summary>Il valore di un punto: la categoria e i rank che lo ordinano.</summary>
public sealed record HandValue(HandCategory Category, IReadOnlyList<int> Ranks);
