namespace MelraNo.Core.Hands;

/// <summary>Le azioni di ogni giro, nell'ordine in cui sono state giocate.</summary>
public sealed record StreetActions(
    IReadOnlyList<HandAction> Preflop,
    IReadOnlyList<HandAction> Flop,
    IReadOnlyList<HandAction> Turn,
    IReadOnlyList<HandAction> River);
