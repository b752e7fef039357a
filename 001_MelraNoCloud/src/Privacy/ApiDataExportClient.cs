/*
 * Fetches the account's data export from the backend with a bearer token and maps each HTTP
 * outcome to a DataExportResult value. A 429 goes to ReadTooSoon to recover an optional retry
 * time. A 401, any other non-success status, a blank body, a network error or a timeout each
 * become a Failure with its own code. A non-blank success body is returned as Ok, unparsed.
 * Cancellation requested by the caller still surfaces as an exception.
 */
using System;
using System.Net;
using System.Net.Http;
using System.Text.Json;
using System.Threading;
using System.Threading.Tasks;
using MelraNo.Cloud.Analysis;

namespace MelraNo.Cloud.Privacy;

/// <summary>Client reale: GET /me/export verso il backend.</summary>
public sealed class ApiDataExportClient : IDataExportClient
{
    private readonly HttpClient _http;
    private readonly AnalysisApiConfig _config;

    public ApiDataExportClient(HttpClient http, AnalysisApiConfig config)
    {
        _http = http;
        _config = config;
    }

    public async Task<DataExportResult> ExportAsync(string accessToken, CancellationToken ct = default)
    {
        try
        {
            // BaseUrl is joined by plain concatenation, so a base ending in /api gives
            // /api/me/export.
            using var req = new HttpRequestMessage(HttpMethod.Get, _config.BaseUrl + "/me/export");
            req.Headers.Authorization = new System.Net.Http.Headers.AuthenticationHeaderValue("Bearer", accessToken);

            using var resp = await _http.SendAsync(req, ct).ConfigureAwait(false);
            // The body is read before the status checks because the 429 branch needs it.
            var body = await resp.Content.ReadAsStringAsync(ct).ConfigureAwait(false);

            // This is checked before IsSuccessStatusCode, or a 429 would fall into the generic
            // branch as http_429.
            if (resp.StatusCode == HttpStatusCode.TooManyRequests)
                return ReadTooSoon(body);
            if (resp.StatusCode == HttpStatusCode.Unauthorized)
                return new DataExportResult.Failure("unauthorized", "Sessione non valida.");
            // For example, a 500 yields code "http_500".
            if (!resp.IsSuccessStatusCode)
                return new DataExportResult.Failure($"http_{(int)resp.StatusCode}",
                    "Risposta imprevista dal server.");

            // Non validiamo la forma: ci arriva il JSON così com'è, che sia quello di oggi o di domani.
            return string.IsNullOrWhiteSpace(body)
                ? new DataExportResult.Failure("empty", "Il server ha risposto senza dati.")
                : new DataExportResult.Ok(body);
        }
        catch (HttpRequestException ex)
        {
            return new DataExportResult.Failure("network", "Connessione al server non riuscita: " + ex.Message);
        }
        catch (TaskCanceledException) when (!ct.IsCancellationRequested)
        {
            // The filter keeps caller cancellation out: only a cancellation the token did not
            // request counts as a timeout.
            return new DataExportResult.Failure("timeout", "Richiesta scaduta.");
        }
    }

    /// <summary>
    /// Expects a body like {"retryAfter": "&lt;date&gt;"}. A missing, non-string or unparsable
    /// value, or a body that is not JSON (an empty one included), falls through to MinValue.
    /// </summary>
    private static DataExportResult ReadTooSoon(string body)
    {
        try
        {
            using var doc = JsonDocument.Parse(body);
            if (doc.RootElement.TryGetProperty("retryAfter", out var r)
                && r.ValueKind == JsonValueKind.String
                && DateTimeOffset.TryParse(r.GetString(), out var at))
                return new DataExportResult.TooSoon(at);
        }
        catch (JsonException) { /* niente da leggere, comunque è troppo presto */ }
        // MinValue is the agreed marker for "no retry time given".
        return new DataExportResult.TooSoon(DateTimeOffset.MinValue);
    }
}
