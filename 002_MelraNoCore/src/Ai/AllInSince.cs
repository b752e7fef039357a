namespace MelraNo.Core.Ai;

/// <summary>Un giocatore già all-in e lo street in cui lo è diventato.</summary>
public sealed record AllInSince(string Player, string Street);
