namespace MelraNo.Core.Hands;

/// <summary>Quel che si deriva dai passi precedenti; nessun campo è ancora letto.</summary>
public sealed record Derived;
