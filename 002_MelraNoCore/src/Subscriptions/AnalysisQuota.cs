/*
 * Converts a credit balance into a count of whole analyses. It also reads the credit price of the
 * offered depth from a cost table keyed by depth code.
 */
using MelraNo.Core.Ai;

namespace MelraNo.Core.Subscriptions;

/// <summary>
/// Quante analisi consentono i crediti disponibili.
/// </summary>
public static class AnalysisQuota
{
    /// <summary>
    /// Integer division truncates, so 25 credits at 10 each gives 2; null or non-positive credits,
    /// or a non-positive cost, give null.
    /// </summary>
    public static long? Of(long? credits, long creditsPerAnalysis)
        => credits is > 0 && creditsPerAnalysis > 0
            ? credits.Value / creditsPerAnalysis
            : null;

    public static long? CostOfOfferedAnalysis(IReadOnlyDictionary<string, long>? depthCosts)
    {
        if (depthCosts is null)
        {
            return null;
        }
        var code = AnalysisDepthCodes.ToCode(AnalysisSelection.Offered);
        return depthCosts.TryGetValue(code, out var cost) && cost > 0 ? cost : null;
    }
}
