namespace MelraNo.Core.Hands;

/// <summary>Quel che si deriva dai passi precedenti (modello §8); nessun campo è ancora letto.</summary>
public sealed record Derived;
