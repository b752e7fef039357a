namespace MelraNo.Core.Hands;

/// <summary>Lo showdown: le carte scoperte, chi ha passato (con le carte se note) e chi ha vinto.</summary>
public sealed record Showdown(
    IReadOnlyDictionary<string, IReadOnlyList<string>> Cards,
    IReadOnlyList<string> Mucked,
    IReadOnlyDictionary<string, IReadOnlyList<string>> MuckedCards,
    IReadOnlyList<Winner> Winners);

/// <summary>Un vincitore e quanto ha incassato.</summary>
public sealed record Winner(string Player, decimal Amount);
