namespace MelraNo.Core.Ai;

/// <summary>Quel che accompagna una mano all'analisi: livello, tavolo, profondità e i fatti strutturali.</summary>
public sealed record AnalysisEnrichment(
    string HandId,
    string StakeLevel,
    int TableSize,
    AnalysisDepth Depth,
    AnalysisStructuralFacts StructuralFacts);
