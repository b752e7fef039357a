using MelraNo.Core.Hands;

namespace MelraNo.Core.Bankroll;

/// <summary>Da dove vengono le mani di una sala: il parser che le legge e la valuta dei tavoli.</summary>
public readonly record struct HandSource(string ParserCode, Currency Currency);
