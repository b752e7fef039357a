using System.Net.Http.Headers;
using System.Net.Http.Json;
using System.Text.Json;
using MelraNo.Cloud.Auth;
using MelraNo.Core.Ai;
using MelraNo.Core.Hands;
using MelraNo.Core.Metrics;

namespace MelraNo.Cloud.Analysis;

/// <summary>
/// Outcome normalizer of two independent checks: no single indicator fences a
/// payment — the async start can look on service after the result is written, and the
/// recovery poll can flip from 200 to 409 inside the transition window. Startup retries
/// and offline-recovery attempts draw their conclusion from this single rule.
/// </summary>
public static class AnalysisOutcomePolicy
{
    /// <summary>
    /// A conclusive result or a hard error: the JOB is over and restores nothing —
    /// <c>Failure</c> and <c>ServiceDown</c> leave the quota untouched anyway (the server
    /// holds it without recording the unit). <c>InProgress</c> is not: 409 also fires in
    /// the sub-second transition window while the ledger is still pending, so the retry
    /// keeps looking instead of leaving a fee the server effectively charged.
    /// </summary>
    public static bool IsConclusive(AnalysisApiResult result) =>
        result is not (AnalysisApiResult.Failure or AnalysisApiResult.ServiceDown
            or AnalysisApiResult.InProgress);
}

/// <summary>No-op client when the cloud AI service is not configured.</summary>
public sealed class UnavailableAnalysisApiClient : IAnalysisApiClient
{
    /// <summary>
    /// Every call returns Disabled without touching the token, hand or counters, so callers can
    /// branch on Disabled rather than null-check the client; no request is made and nothing is
    /// charged.
    /// </summary>
    public Task<AnalysisApiResult> AnalyzeAsync(string accessToken, string rawHand,
        IReadOnlyDictionary<string, MetricCounter> heroCounters,
        IReadOnlyDictionary<string, IReadOnlyDictionary<string, MetricCounter>> villains,
        HandFormat countersFormat, AnalysisDepth depth, Guid requestId,
        CancellationToken ct = default) =>
        Task.FromResult<AnalysisApiResult>(new AnalysisApiResult.Disabled());

    /// <summary>
    /// The prompt-only variant answers Disabled too, so a caller treats it exactly as the full
    /// analysis path.
    /// </summary>
    public Task<AnalysisApiResult> PromptOnlyAsync(string accessToken, string rawHand,
        IReadOnlyDictionary<string, MetricCounter> heroCounters,
        IReadOnlyDictionary<string, IReadOnlyDictionary<string, MetricCounter>> villains,
        HandFormat countersFormat, AnalysisDepth depth, CancellationToken ct = default) =>
        Task.FromResult<AnalysisApiResult>(new AnalysisApiResult.Disabled());

    /// <summary>
    /// Recovery also reports Disabled; since IsConclusive counts Disabled as conclusive, a recovery
    /// retry stops at once instead of looping.
    /// </summary>
    public Task<AnalysisApiResult> RecoverAsync(string accessToken, Guid requestId,
        CancellationToken ct = default) =>
        Task.FromResult<AnalysisApiResult>(new AnalysisApiResult.Disabled());

    /// <summary>
    /// Acknowledging always succeeds here, so a pending request id is cleared locally even though
    /// no server holds it.
    /// </summary>
    public Task<bool> AckAsync(string accessToken, Guid requestId, CancellationToken ct = default) =>
        Task.FromResult(true);
}
