using MelraNo.Core.Ai;
using MelraNo.Core.Hands;
using MelraNo.Core.Metrics;

namespace MelraNo.Data;

/// <summary>
/// Status of an analysis input build, so the CLI can phrase each outcome while the engine stays
/// free of console formatting.
/// </summary>
public enum AnalysisInputStatus
{
    Ok,
    HandNotFound,
    RawUnavailable,
    InvalidHand,
    NoHeroDecision,
    MultipleHands
}

/// <summary>Result of building an analysis input from a digit id or pasted raw text.</summary>
public sealed record AnalysisInput(
    AnalysisInputStatus Status,
    AnalysisEnrichment? Enrichment,
    string? RawHand,
    int HandCount = 1,
    IReadOnlyDictionary<string, MetricCounter>? HeroCounters = null,
    IReadOnlyDictionary<string, IReadOnlyDictionary<string, MetricCounter>>? VillainCounters = null,
    HandModel? Model = null,
    HandFormat? CountersFormat = null)
{
    /// <summary>
    /// Failure results carry a hand count of 0, so the CLI can tell that no hand was resolved at
    /// all.
    /// </summary>
    public static AnalysisInput NotFound { get; } =
        new(AnalysisInputStatus.HandNotFound, null, null, 0);

    public static AnalysisInput Unavailable { get; } =
        new(AnalysisInputStatus.RawUnavailable, null, null, 0);

    public static AnalysisInput Invalid { get; } =
        new(AnalysisInputStatus.InvalidHand, null, null, 0);

    /// <summary>
    /// Unlike the other failures, this keeps the default count of 1 because a single valid hand was
    /// parsed; it only lacks a hero decision.
    /// </summary>
    public static AnalysisInput NoDecision { get; } =
        new(AnalysisInputStatus.NoHeroDecision, null, null);

    /// <summary>
    /// Only this factory fills the counters and format, so consumers may read them whenever Status
    /// is Ok.
    /// </summary>
    public static AnalysisInput Ok(
        AnalysisEnrichment enrichment, string rawHand,
        IReadOnlyDictionary<string, MetricCounter> heroCounters,
        IReadOnlyDictionary<string, IReadOnlyDictionary<string, MetricCounter>> villainCounters,
        HandFormat countersFormat,
        HandModel? model = null)
        => new(AnalysisInputStatus.Ok, enrichment, rawHand, 1, heroCounters, villainCounters, model, countersFormat);

    /// <summary>
    /// Count is the number of hands found in the pasted text, so the CLI can report how many there
    /// were.
    /// </summary>
    public static AnalysisInput Multiple(int count)
        => new(AnalysisInputStatus.MultipleHands, null, null, count);
}
