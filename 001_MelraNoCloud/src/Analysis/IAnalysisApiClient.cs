using System.Net.Http.Json;
using System.Text.Json;
using System.Text.Json.Serialization;
using MelraNo.Core.Ai;
using MelraNo.Core.Hands;
using MelraNo.Core.Metrics;

namespace MelraNo.Cloud.Analysis;

/// <summary>
/// The consultant client — suporte-api's <c>/api/v1/analysis/*</c>. The desktop NEVER
/// calls OpenAI or Firecrawl itself; the cloud runs the analysis with the operator's
/// project-admin keys and the desktop only posts a request and reads the answer back. The API
/// contract above it is shaped in <b>snake_case</b> — this client does the
/// mapping to the desktop's PascalCase records.
/// </summary>
public interface IAnalysisApiClient
{
    /// <summary>
    /// One request, two outcomes (also used when a consumption's <c>take</c>
    /// fails): a CLOUD <see cref="AnalysisMode.Full"/> answer on a bought request (a success
    /// whose <see cref="AnalysisApiResult.AckToken"/> the one-time ack needs on the right), or
    /// <see cref="AnalysisMode.PromptOnly"/> when the request's embedding missed the library
    /// threshold (or the operator's embedding provider failed) — the prompt (<c>prompt</c> on
    /// the wire) to build rides <see cref="AnalysisApiResult.Prompt"/> and the dialogue builds
    /// it LOCALLY after a typed free-tier confirmation. Cloud errors (401/402/403/429)
    /// are returned NEVER thrown; only a transport failure throws
    /// <see cref="AnalysisApiException"/>.
    /// </summary>
    Task<AnalysisApiResult> AnalyzeAsync(
        string accessToken,
        string rawHand,
        IReadOnlyDictionary<string, MetricCounter> heroCounters,
        IReadOnlyDictionary<string, IReadOnlyDictionary<string, MetricCounter>> villains,
        HandFormat countersFormat,
        AnalysisDepth depth,
        Guid requestId,
        CancellationToken ct = default);

    /// <summary>
    /// The free-tier path — the embedding runs CLOUD-side, the hand's sha256 never
    /// leaves the KEY holder's database, and the request is born <c>prompt_only</c>:
    /// no credit is consumed, it needs no ack, and the building still happens on the desktop.
    /// The consultant composes it when the operator granted a free-hand allowance (the
    /// <c>free_hands</c> block of the entitlement answer).
    /// </summary>
    Task<AnalysisApiResult> PromptOnlyAsync(
        string accessToken,
        string rawHand,
        IReadOnlyDictionary<string, MetricCounter> heroCounters,
        IReadOnlyDictionary<string, IReadOnlyDictionary<string, MetricCounter>> villains,
        HandFormat countersFormat,
        AnalysisDepth depth,
        CancellationToken ct = default);

    /// <summary>The pending outcome of a known request — a sent prompt whose answer could not be read back.</summary>
    Task<AnalysisApiResult> RecoverAsync(string accessToken, Guid requestId, CancellationToken ct = default);

    /// <summary>
    /// The one-time acknowledgement (<c>POST /ack</c>) that delivers the litigation dossier
    /// exactly once. HTTP 200 → <c>true</c> (delivered); any OTHER answer → <c>false</c> — NO
    /// refund either way: the outcome sits in the request's database row and the
    /// operator covers a lost dossier by hand.
    /// </summary>
    Task<bool> AckAsync(string accessToken, Guid requestId, CancellationToken ct = default);
}
