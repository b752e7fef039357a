using MelraNo.Cloud.Analysis;
using MelraNo.Cloud.Auth;
using MelraNo.Cloud.Credits;
using MelraNo.Core.Ai;
using MelraNo.Core.Hands;
using MelraNo.Data;

namespace MelraNo.Ui.Services;

/// <summary>
/// Analyses sent in an earlier session whose answer was never read: asks the server for each, and a
/// delivered one goes to the history, the chat and the credit balance, then is acknowledged.
/// </summary>
public sealed class PendingAnalysisRecovery(AppConfig config, IAnalysisApiClient api, AuthService auth, AnalysisInputService inputs,
    AiConversation conversation, AnalysisHistoryStore history, CreditBalanceService credits)
{
    /// <summary>How long the AI page keeps retrying after it opens, and how often.</summary>
    public static readonly TimeSpan RetryWindow = TimeSpan.FromMinutes(10);
    public static readonly TimeSpan RetryInterval = TimeSpan.FromSeconds(20);

    public sealed record PendingHand(PendingAnalysisRequest Request, HandModel? Hand);

    public int PendingCount => config.GetPendingAnalyses().Count;

    public IReadOnlyList<PendingHand> PendingWithHands() =>
        [.. config.GetPendingAnalyses().Select(p => new PendingHand(p, inputs.ResolveHandModel(p.HandId)))];

    /// <summary>One pass over the pending requests; returns how many were delivered.</summary>
    public async Task<int> RunAsync(CancellationToken ct = default)
    {
        var pending = config.GetPendingAnalyses();
        if (pending.Count == 0) return 0;
        var token = await auth.GetValidAccessTokenAsync(ct);
        if (token is null) return 0;
        var delivered = 0;
        foreach (var p in pending)
        {
            var outcome = await api.RecoverAsync(token, p.RequestId, ct);
            if (!AnalysisOutcomePolicy.IsConclusive(outcome)) continue;
            config.RemovePendingAnalysis(p.RequestId);
            if (outcome is not AnalysisApiResult.Delivered d) continue;
            credits.ApplyOutcome(d);
            history.Append(config.GetAccountUsername() ?? auth.Current?.UserId ?? "utente", DateTimeOffset.Now, p.HandId, p.StakeLevel, p.TableSize, d.Analysis ?? "");
            conversation.Add(new AiInteraction
            {
                Input = new AnalysisInput(AnalysisInputStatus.Ok, null, null, Model: inputs.ResolveHandModel(p.HandId)),
                Label = p.Label, Outcome = d, Origin = p.Origin,
            });
            _ = api.AckAsync(token, p.RequestId, CancellationToken.None);
            delivered++;
        }
        return delivered;
    }
}
