using System.Collections.Generic;
using MelraNo.Core.Hands;
using MelraNo.Core.Localization;

namespace MelraNo.Data;

/// <summary>
/// Per-Format advice input: the Format, its stake rows, the hero's
/// percentages and the optional per-level percentages keyed by NL.
/// </summary>
public sealed record FormatAdviceInput(
    HandFormat Format,
    IReadOnlyList<StakeRow> Stakes,
    HeroPct Hero,
    IReadOnlyDictionary<string, HeroPct> HeroByNl);
