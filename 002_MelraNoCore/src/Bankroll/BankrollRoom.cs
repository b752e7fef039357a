namespace MelraNo.Core.Bankroll;

/// <summary>Una sala del catalogo del bankroll; <c>Source</c> null per una sala di cui non si leggono le mani.</summary>
public sealed record BankrollRoom(string Code, string Label, HandSource? Source);
