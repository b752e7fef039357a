namespace MelraNo.Core.Ai;

/// <summary>Il codice di una profondità sul filo, lo stesso delle chiavi di <c>depthCosts</c>.</summary>
public static class AnalysisDepthCodes
{
    public static string ToCode(AnalysisDepth depth) => depth switch
    {
        AnalysisDepth.Standard => "standard",
        _ => throw new ArgumentOutOfRangeException(nameof(depth), depth, null)
    };
}
