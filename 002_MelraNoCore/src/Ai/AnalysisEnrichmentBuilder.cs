using MelraNo.Core.Hands;
using MelraNo.Core.Metrics;

namespace MelraNo.Core.Ai;

/// <summary>Costruisce l'<see cref="AnalysisEnrichment"/> di una mano.</summary>
public static class AnalysisEnrichmentBuilder
{
    /// <remarks>I contatori viaggiano a parte, nell'input dell'analisi.</remarks>
    public static AnalysisEnrichment Build(HandModel hand,
        IReadOnlyDictionary<string, MetricCounter> heroCounters,
        IReadOnlyDictionary<string, IReadOnlyDictionary<string, MetricCounter>> villainCounters,
        AnalysisDepth depth) =>
        new(hand.HandId, StakeLevel.FromBigBlind(hand.Bb), AnalysisTableSize.Of(hand), depth, AnalysisStructuralFacts.Build(hand));
}
