/*
 * Reads the caller's credit state from the analysis API and returns it as Core types.
 * GetCreditsAsync sends a bearer-authenticated GET to BaseUrl/me/credits. It maps status codes and
 * transport errors to Failure results, each with a short code and an Italian message. On success
 * it deserializes the body and converts the private wire records through ToPacks and ToCosts, so
 * Ok never carries null collections.
 */
using System.Net;
using System.Net.Http.Headers;
using System.Net.Http.Json;
using System.Text.Json;
using MelraNo.Cloud.Analysis;
using MelraNo.Core.Subscriptions;
namespace MelraNo.Cloud.Credits;
public sealed class ApiCreditsClient : ICreditsClient
{
    /// <summary>
    /// Web defaults use camelCase names and case-insensitive matching, so a JSON "periodEndUtc"
    /// binds to PeriodEndUtc.
    /// </summary>
    private static readonly JsonSerializerOptions Wire = new(JsonSerializerDefaults.Web);
    private readonly HttpClient _http;
    private readonly AnalysisApiConfig _config;

    public ApiCreditsClient(HttpClient http, AnalysisApiConfig config)
    {
        _http = http;
        _config = config;
    }

    public async Task<CreditsReadResult> GetCreditsAsync(string accessToken, CancellationToken ct = default)
    {
        try
        {
            using var req = new HttpRequestMessage(HttpMethod.Get, $"{_config.BaseUrl}/me/credits");
            req.Headers.Authorization = new AuthenticationHeaderValue("Bearer", accessToken);
            using var resp = await _http.SendAsync(req, ct).ConfigureAwait(false);
            var body = await resp.Content.ReadAsStringAsync(ct).ConfigureAwait(false);
            if (resp.StatusCode == HttpStatusCode.Unauthorized)
                return new CreditsReadResult.Failure("unauthorized", "Sessione non valida.");
            if (resp.StatusCode == HttpStatusCode.ServiceUnavailable)
                return new CreditsReadResult.Failure("unavailable", "Il server non riesce a leggere i crediti.");
            // Any other non-2xx status becomes a code built from its number, e.g. 404 gives
            // "http_404".
            if (!resp.IsSuccessStatusCode)
                return new CreditsReadResult.Failure(
                    $"http_{(int)resp.StatusCode}",
                    "Risposta imprevista dal server.");
            WireCredits? wire;
            // Invalid JSON is folded into the same path as a missing balance, so both yield
            // "malformed" instead of throwing.
            try { wire = System.Text.Json.JsonSerializer.Deserialize<WireCredits>(body, Wire); }
            catch (System.Text.Json.JsonException) { wire = null; }
            // A body without a balance object leaves Balance null despite its declared type, and
            // that is the case rejected here.
            var b = wire?.Balance;
            if (b is null) return new CreditsReadResult.Failure("malformed", "Risposta dei crediti non riconosciuta.");
            // Ritorniamo dati già tipizzati in Core: niente JsonElement oltre il
            // confine del client.
            return new CreditsReadResult.Ok(
                new CreditBalance(
                    Total: b.Total,
                    Plafond: b.Plafond,
                    Topup: b.Topup,
                    PeriodEndUtc: WireTime.ToUtc(b.PeriodEndUtc),
                    PlafondGranted: b.PlafondGranted,
                    Session: null),
                Packs: ToPacks(wire!.Packs),
                DepthCosts: ToCosts(wire.DepthCosts));
        }
        catch (HttpRequestException ex)
        {
            // The exception message is appended so the caller can show why the connection failed.
            return new CreditsReadResult.Failure("network", "Connessione al server non riuscita: " + ex.Message);
        }
        catch (TaskCanceledException) when (!ct.IsCancellationRequested)
        {
            // A cancellation not requested through ct comes from the HttpClient timeout; a
            // caller-requested one is not caught and propagates.
            return new CreditsReadResult.Failure("timeout", "Richiesta scaduta.");
        }
    }

    private static IReadOnlyList<CreditPack> ToPacks(IReadOnlyList<WirePack>? rows)
    {
        // A missing pack list becomes empty rather than null.
        if (rows is null) return Array.Empty<CreditPack>();
        var list = new List<CreditPack>(rows.Count);
        foreach (var r in rows)
        {
            var code = r.Code;
            // Rows without a code are dropped, and a missing display name falls back to the code,
            // e.g. code "P100" with no name shows "P100".
            if (code is null) continue;
            list.Add(new CreditPack(code, r.DisplayName ?? code, r.Credits, r.PriceCents, r.SortOrder, r.Accent));
        }
        return list;
    }

    private static IReadOnlyDictionary<string, long> ToCosts(IReadOnlyDictionary<string, long>? costs)
    {
        // Copying into a case-insensitive map lets "Deep" and "deep" find the same cost; keys
        // differing only in case collapse, the later one winning.
        var map = new Dictionary<string, long>(StringComparer.OrdinalIgnoreCase);
        if (costs is null) return map;
        foreach (var (k, v) in costs) map[k] = v;
        return map;
    }

    private sealed record WireCredits(
        WireBalance Balance,
        IReadOnlyList<WirePack>? Packs,
        IReadOnlyDictionary<string, long>? DepthCosts);

    private sealed record WireBalance(
        long Total,
        long Plafond,
        long Topup,
        DateTime? PeriodEndUtc,
        long? PlafondGranted);

    /// <summary>
    /// Numeric fields absent from the JSON are left at 0.
    /// </summary>
    private sealed record WirePack(
        string? Code,
        string? DisplayName,
        long Credits,
        int PriceCents,
        int SortOrder,
        string? Accent);
}
