using MelraNo.Cloud.Credits;
using MelraNo.Cloud.Subscriptions;
using MelraNo.Core.Subscriptions;

namespace MelraNo.Ui.Services;

/// <summary>Analyses left in the trial: the credit balance over the cost of the offered analysis; null outside a trial.</summary>
public sealed class TrialCounter(EntitlementService entitlements, CreditBalanceService credits)
{
    public async Task<int?> RemainingAsync(CancellationToken ct = default)
    {
        var snapshot = await entitlements.GetAsync(false, ct);
        if (snapshot.State?.IsTrialActive(DateTime.UtcNow) != true) return null;
        var balance = await credits.GetAsync(false, ct);
        var cost = AnalysisQuota.CostOfOfferedAnalysis(await credits.GetDepthCostsAsync(ct)) ?? 0;
        return (int)(AnalysisQuota.Of(balance?.Total, cost) ?? 0);
    }
}
