namespace MelraNo.Core.Hands;

/// <summary>Il board per street; <c>null</c> dove la mano non ci è arrivata.</summary>
public sealed record Board(IReadOnlyList<string>? Flop, string? Turn, string? River);
