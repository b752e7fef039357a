namespace MelraNo.Core.Ai;

/// <summary>La profondità che l'app offre per un'analisi.</summary>
public static class AnalysisSelection
{
    public const AnalysisDepth Offered = AnalysisDepth.Standard;
}
