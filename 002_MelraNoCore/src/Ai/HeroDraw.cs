namespace MelraNo.Core.Ai;

/// <summary>Un progetto dell'eroe: il punto cui mira e quante carte (outs) lo completano.</summary>
public sealed record HeroDraw(HandCategory Target, int Outs);
