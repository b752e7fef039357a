namespace MelraNo.Core.Hands;

/// <summary>Un'azione di un giocatore; <see cref="Amount"/> è quanto ha messo con questa azione.</summary>
public sealed record HandAction(string Player, ActionType Action, decimal? Amount);
