using MelraNo.Core.Hands;

namespace MelraNo.Data;

/// <summary>
/// Net P&amp;L for one position, within one table format.
/// Position is the derived name, which depends on the table size.
/// </summary>
public sealed record PositionResult(string Position, Money Pnl, int Hands);

/// <summary>
/// Position results for one table format. Positions are only comparable
/// within a format, so a heads-up box must not be compared to a 9-max slice.
/// </summary>
public sealed record FormatPositions(
    HandFormat Format,
    int Hands,
    Money Pnl,
    IReadOnlyList<PositionResult> ByPosition);
