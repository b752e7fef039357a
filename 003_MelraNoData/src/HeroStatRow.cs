using MelraNo.Core.Hands;
using MelraNo.Core.Players;

namespace MelraNo.Data;

/// <summary>
/// One row of the Statistics table — a single stat of the selected hero,
/// with its band and grade, ready to display.
/// </summary>
public sealed record HeroStatRow(
    string Code,
    string Label,
    double? Pct,
    int Opp,
    HeroBand? Band,
    StatGrade Grade,
    string Status);
