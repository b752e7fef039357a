/*
 * Sends a support draft to the server as an authenticated JSON POST and turns the reply into one
 * of the closed SupportSendResult cases. Transport errors and timeouts become Failure before any
 * status is examined. Then 429, 401 and 503 are mapped first, and any other non-2xx status becomes
 * a generic failure. Only a 2xx body whose outcome is accepted yields Accepted. Parse serves both
 * the rate-limit and success paths and turns malformed JSON into null.
 */
using System.Net;
using System.Net.Http.Json;
using System.Text.Json;

namespace MelraNo.Cloud.Support;

public sealed class ApiSupportClient : ISupportClient
{
    /// <summary>
    /// Web defaults match JSON properties case-insensitively with camelCase names, so a body field
    /// such as used24h binds to Used24h.
    /// </summary>
    private static readonly JsonSerializerOptions Wire = new(JsonSerializerDefaults.Web);

    private readonly HttpClient _http;
    private readonly MelraNo.Cloud.Analysis.AnalysisApiConfig _config;

    public ApiSupportClient(HttpClient http, MelraNo.Cloud.Analysis.AnalysisApiConfig config)
    {
        _http = http;
        _config = config;
    }

    public async Task<SupportSendResult> SendAsync(SupportDraft draft, string accessToken, CancellationToken ct = default)
    {
        HttpStatusCode status;
        string body;
        try
        {
            using var req = new HttpRequestMessage(HttpMethod.Post, _config.BaseUrl + "/support/message");
            req.Content = JsonContent.Create(new
            {
                subject       = draft.Subject,
                message       = draft.Message,
                category      = draft.Category,
                clientVersion = draft.ClientVersion,
                environment   = draft.Environment,
                os            = draft.Os,
                locale        = draft.Locale,
                logExcerpt    = draft.LogExcerpt,
            });
            req.Headers.Authorization = new System.Net.Http.Headers.AuthenticationHeaderValue("Bearer", accessToken);

            using HttpResponseMessage resp = await _http.SendAsync(req, ct).ConfigureAwait(false);
            status = resp.StatusCode;
            body   = await resp.Content.ReadAsStringAsync(ct).ConfigureAwait(false);
        }
        catch (HttpRequestException ex)
        {
            return new SupportSendResult.Failure("network", "Connessione al server non riuscita: " + ex.Message);
        }
        catch (TaskCanceledException) when (!ct.IsCancellationRequested)
        {
            // Only a cancellation the caller did not request counts as a timeout; when the
            // caller's token fired, the exception propagates out of the method.
            return new SupportSendResult.Failure("timeout", "Richiesta scaduta.");
        }

        if (status == HttpStatusCode.TooManyRequests)
        {
            WireSupport? w = Parse(body);
            // A 429 with an unreadable body still yields RateLimited, with zero counts; any reason
            // other than exactly global is reported as account.
            return new SupportSendResult.RateLimited(w?.Used24h ?? 0, w?.Cap ?? 0,
                w?.Reason == SupportSendResult.RateLimited.ReasonGlobal
                    ? SupportSendResult.RateLimited.ReasonGlobal
                    : SupportSendResult.RateLimited.ReasonAccount);
        }
        if (status == HttpStatusCode.Unauthorized)
            return new SupportSendResult.Failure("unauthorized", "Sessione non valida.");
        if (status == HttpStatusCode.ServiceUnavailable)
            return new SupportSendResult.Failure("unavailable", "Il servizio di assistenza non e' disponibile.");
        // Any other status outside 200–299 lands here, so a 500 becomes code http_500.
        if ((int)status < 200 || (int)status >= 300)
            return new SupportSendResult.Failure("http_" + (int)status, "Risposta imprevista dal server.");

        WireSupport? ok = Parse(body);
        // A 2xx whose body fails to parse, or whose outcome is not exactly accepted, is reported
        // as malformed rather than as success.
        return ok?.Outcome == "accepted"
            ? new SupportSendResult.Accepted(ok.Used24h, ok.Cap, ok.ConfirmationSent)
            : new SupportSendResult.Failure("malformed", "Risposta dell'assistenza non riconosciuta.");
    }

    private static WireSupport? Parse(string body)
    {
        try { return JsonSerializer.Deserialize<WireSupport>(body, Wire); }
        catch (JsonException) { return null; }
    }

    private sealed record WireSupport(string Outcome, int Used24h, int Cap, string? Reason = null,
        bool ConfirmationSent = false);
}
