/*
 * Sends poker hand analyses to the AI backend over HTTP with a bearer token and turns every reply
 * into an AnalysisApiResult variant. AnalyzeAsync and PromptOnlyAsync post JSON to the same
 * analyze endpoint and differ only in the body. RecoverAsync fetches a request again by the Guid
 * that was sent with AnalyzeAsync, and AckAsync confirms it at the same request URL. All calls
 * except the acknowledgement share SendAsync, which handles transport errors and status codes and
 * then hands the body to MapResponse.
 */
using System.Net;
using System.Net.Http.Headers;
using System.Net.Http.Json;
using System.Text.Json;
using MelraNo.Core.Ai;
using MelraNo.Core.Hands;
using MelraNo.Core.Metrics;

namespace MelraNo.Cloud.Analysis;

public sealed class AnalysisApiClient : IAnalysisApiClient
{
    private readonly HttpClient _http;
    private readonly AnalysisApiConfig _config;

    /// <summary>
    /// The Web defaults use camelCase names and read property names without regard to case, so the
    /// anonymous request members and the WireResponse records match the backend's camelCase JSON.
    /// </summary>
    private static readonly JsonSerializerOptions Wire = new(JsonSerializerDefaults.Web);

    // Timeout di default del client. La finestra di recovery va oltre il timeout così una
    // redelivery del server è ancora raggiungibile da un client che ha atteso il suo timeout.
    public static readonly TimeSpan DefaultTimeout = TimeSpan.FromMinutes(7);
    public static readonly TimeSpan RecoveryWindow = TimeSpan.FromMinutes(13);

    public AnalysisApiClient(HttpClient http, AnalysisApiConfig config)
    {
        _http = http;
        _config = config;
    }

    public async Task<AnalysisApiResult> AnalyzeAsync(
        string accessToken,
        string rawHand,
        IReadOnlyDictionary<string, MetricCounter> heroCounters,
        IReadOnlyDictionary<string, IReadOnlyDictionary<string, MetricCounter>> villains,
        HandFormat? countersFormat,
        AnalysisDepth depth,
        Guid requestId,
        CancellationToken ct = default)
    {
        // Each property name becomes a JSON key. countersFormat is null when no format is given.
        // requestId is the same Guid the caller later passes to RecoverAsync and AckAsync.
        var request = new
        {
            rawHand,
            heroCounters,
            villains,
            countersFormat = countersFormat?.Label,
            depth = AnalysisDepthCodes.ToCode(depth),
            requestId,
        };
        // The request body travels as the request's Content, so it is disposed together with the
        // request message inside SendAsync.
        return await SendAsync(HttpMethod.Post, _config.AnalyzeUrl, accessToken,
            JsonContent.Create(request, options: Wire), ct).ConfigureAwait(false);
    }

    /// <summary>
    /// The promptOnly flag is what the backend tells apart from a normal analysis. The reply is
    /// expected to carry the outcome "PromptOnly", which maps to a PromptOnly result holding the
    /// reconstructed prompt.
    /// </summary>
    public async Task<AnalysisApiResult> PromptOnlyAsync(
        string accessToken,
        string rawHand,
        IReadOnlyDictionary<string, MetricCounter> heroCounters,
        IReadOnlyDictionary<string, IReadOnlyDictionary<string, MetricCounter>> villains,
        HandFormat? countersFormat,
        AnalysisDepth depth,
        CancellationToken ct = default)
    {
        // promptOnly è una ricostruzione di diagnostica: non porta requestId.
        var request = new
        {
            rawHand,
            heroCounters,
            villains,
            countersFormat = countersFormat?.Label,
            depth = AnalysisDepthCodes.ToCode(depth),
            promptOnly = true
        };
        return await SendAsync(HttpMethod.Post, _config.AnalyzeUrl, accessToken,
            JsonContent.Create(request, options: Wire), ct).ConfigureAwait(false);
    }

    /// <summary>
    /// This is a GET with no body to the base URL plus "/analyze/requests/" and the Guid. It passes
    /// through the same status and outcome mapping, where the InProgress, Delivered and Unknown
    /// outcomes can come back.
    /// </summary>
    public Task<AnalysisApiResult> RecoverAsync(string accessToken, Guid requestId, CancellationToken ct = default)
        => SendAsync(HttpMethod.Get, RequestUrl(requestId), accessToken, content: null, ct);

    /// <summary>
    /// The method returns true only for a 2xx status. A network error or a TaskCanceledException
    /// gives false instead of an exception. Unlike SendAsync, this includes cancellation by the
    /// caller's own token.
    /// </summary>
    public async Task<bool> AckAsync(string accessToken, Guid requestId, CancellationToken ct = default)
    {
        try
        {
            using var req = new HttpRequestMessage(HttpMethod.Post, RequestUrl(requestId) + "/ack");
            req.Headers.Authorization = new AuthenticationHeaderValue("Bearer", accessToken);
            using var resp = await _http.SendAsync(req, ct).ConfigureAwait(false);
            return resp.IsSuccessStatusCode;
        }
        catch (HttpRequestException) { return false; }
        catch (TaskCanceledException) { return false; }
    }

    private string RequestUrl(Guid requestId) => $"{_config.AnalyzeUrl}/requests/{requestId}";

    /// <summary>
    /// The status and the body are read inside the try block, so the response is disposed before
    /// mapping. A TaskCanceledException counts as a timeout only when the caller's token was not
    /// cancelled. When the caller cancels, the exception propagates to the caller.
    /// </summary>
    private async Task<AnalysisApiResult> SendAsync(
        HttpMethod method, string url, string accessToken, HttpContent? content, CancellationToken ct)
    {
        HttpStatusCode status;
        string json;
        try
        {
            using var req = new HttpRequestMessage(method, url) { Content = content };
            req.Headers.Authorization = new AuthenticationHeaderValue("Bearer", accessToken);
            using var resp = await _http.SendAsync(req, ct).ConfigureAwait(false);
            status = resp.StatusCode;
            json = await resp.Content.ReadAsStringAsync(ct).ConfigureAwait(false);
        }
        catch (HttpRequestException ex)
        {
            return new AnalysisApiResult.Failure("network", "Connessione al backend IA non riuscita: " + ex.Message);
        }
        catch (TaskCanceledException) when (!ct.IsCancellationRequested)
        {
            return new AnalysisApiResult.Failure("timeout", "Richiesta al backend IA scaduta.");
        }

        // The status checks run in order: 401, then 503, then anything other than 200. Any other
        // 2xx code, such as 204, also becomes a Failure, for example with the code "http_204".
        if (status == HttpStatusCode.Unauthorized)
        {
            return new AnalysisApiResult.Unauthorized();
        }

        if (status == HttpStatusCode.ServiceUnavailable)
        {
            return new AnalysisApiResult.ServiceDown();
        }

        if (status != HttpStatusCode.OK)
        {
            return new AnalysisApiResult.Failure($"http_{(int)status}", "Risposta imprevista dal backend IA.");
        }

        return MapResponse(json);
    }

    /// <summary>
    /// A JSON parse error, a literal null body or a missing outcome all give "malformed". For
    /// example, {"outcome":"MultipleHands","handCount":3} gives MultipleHands(3), while a reply
    /// without handCount gives MultipleHands(0).
    /// </summary>
    private static AnalysisApiResult MapResponse(string json)
    {
        WireResponse? response;
        try
        {
            response = JsonSerializer.Deserialize<WireResponse>(json, Wire);
        }
        catch (JsonException)
        {
            response = null;
        }

        if (response?.Outcome is null)
        {
            return new AnalysisApiResult.Failure("malformed", "Risposta del backend IA non riconosciuta.");
        }

        // Outcome strings are compared case-sensitively. The guarded "Ok" arm must stay above the
        // plain one, so a Delivered result never holds a null analysis. The wire outcome
        // "Delivered" maps to AlreadyDelivered, not to Delivered.
        return response.Outcome switch
        {
            "Ok" when response.Analysis is null =>
                new AnalysisApiResult.Failure("malformed", "Esito Ok senza testo dell'analisi."),
            "Ok" => new AnalysisApiResult.Delivered(
                response.Analysis,
                response.HandId,
                response.StakeLevel,
                response.Band,
                response.Depth,
                response.Model,
                response.Credits?.Charged ?? 0L,
                response.Credits?.Balance ?? 0L,
                response.Prompt is null ? null
                    : new AnalysisApiPrompt(response.Prompt.System, response.Prompt.User, response.Prompt.Combined),
                response.Credits?.Plafond,
                response.Credits?.Topup,
                response.Credits?.PeriodEndUtc),
            "PromptOnly" => new AnalysisApiResult.PromptOnly(
                response.Prompt is null ? null
                    : new AnalysisApiPrompt(response.Prompt.System, response.Prompt.User, response.Prompt.Combined)),
            "InvalidHand" => new AnalysisApiResult.InvalidHand(),
            "MultipleHands" => new AnalysisApiResult.MultipleHands(response.HandCount ?? 0),
            "NoHeroDecision" => new AnalysisApiResult.NoHeroDecision(),
            "InsufficientCredits" => new AnalysisApiResult.InsufficientCredits(
                response.Credits?.Required ?? 0L,
                response.Credits?.Balance ?? 0L),
            "TrialMicroLimit" => new AnalysisApiResult.TrialMicroLimit(response.Credits?.Balance ?? 0L),
            "FairUseLimit" => new AnalysisApiResult.FairUseLimit(response.Credits?.Balance ?? 0L),
            "AnalysisRejected" => new AnalysisApiResult.Rejected(response.Credits?.Balance ?? 0L),
            "AnalysisUnavailable" => new AnalysisApiResult.Unavailable(response.Credits?.Balance ?? 0L),
            "OverStakeCeiling" => new AnalysisApiResult.OverStakeCeiling(response.StakeLevel),
            "SubscriptionRequired" => new AnalysisApiResult.SubscriptionRequired(),
            "AiSubscriptionRequired" => new AnalysisApiResult.AiSubscriptionRequired(),
            "InProgress" => new AnalysisApiResult.InProgress(),
            "Delivered" => new AnalysisApiResult.AlreadyDelivered(),
            "Unknown" => new AnalysisApiResult.Unknown(),
            var other => new AnalysisApiResult.Failure("unexpected_outcome", "Esito sconosciuto: " + other),
        };
    }

    // Contratto wire delle risposte del backend IA: la mappatura qui sopra lo traduce nei
    // risultati del dominio.
    private sealed record WireResponse(
        string? Outcome,
        string? HandId,
        string? StakeLevel,
        string? Band,
        string? Depth,
        string? Model,
        WirePrompt? Prompt,
        int? HandCount,
        WireCredits? Credits,
        string? Analysis);

    /// <summary>
    /// Charged and Balance are not nullable, so when either is missing from the JSON it becomes 0.
    /// Required, Plafond, Topup and PeriodEndUtc stay null when they are absent.
    /// </summary>
    private sealed record WireCredits(
        long Charged,
        long Balance,
        long? Required,
        long? Plafond,
        long? Topup,
        DateTime? PeriodEndUtc);

    private sealed record WirePrompt(string System, string User, string Combined);
}
