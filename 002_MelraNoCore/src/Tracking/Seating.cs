namespace MelraNo.Core.Tracking;

/// <summary>Chi siede al tavolo: la dimensione dell'anello e i posti occupati.</summary>
public sealed record Seating(int RingSize, IReadOnlyList<SeatedPlayer> Seats);

/// <summary>Un giocatore seduto: il suo posto nell'anello (0..RingSize-1), il nick e se è l'eroe.</summary>
public sealed record SeatedPlayer(int Slot, string Name, bool IsHero);
