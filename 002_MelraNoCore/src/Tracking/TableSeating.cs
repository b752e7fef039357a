using MelraNo.Core.Hands;
using MelraNo.Core.Parsing;

namespace MelraNo.Core.Tracking;

/// <summary>La disposizione di un tavolo dall'ultima mano letta, con lo stake e il formato.</summary>
public sealed record TableSeating(TableRef Table, Seating Seating, string? StakeLevel, HandFormat? Format);
