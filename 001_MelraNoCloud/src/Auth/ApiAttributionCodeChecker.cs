using System;
using System.Net.Http;
using System.Text.Json;
using System.Threading;
using System.Threading.Tasks;
using MelraNo.Cloud.Analysis;

namespace MelraNo.Cloud.Auth;

// DVPA cross-household attribution-code check, ported from mobile
// api-client.js. The one dispatch point for the cloud analysis seam —
// takes the code as typed (the consumer validates in core; code NEVER
// logged).
public abstract record AttributionCheck
{
    private AttributionCheck() { }

    /// <summary>
    /// Both fields are null when the service omits them or sends values out of range.
    /// </summary>
    public sealed record Valid(
        decimal? DiscountPercent = null,
        int? RedeemWithinDays = null) : AttributionCheck;

    // Not found / revoked / expired / self-code — mobile's invalid:true.
    public sealed record Unknown : AttributionCheck;

    // The seam down (DNS, timeout, malformed) — graceful fall-through.
    public sealed record Unavailable(string Code) : AttributionCheck;
}

public sealed class ApiAttributionCodeChecker : IAttributionCodeChecker
{
    private readonly HttpClient _http;
    private readonly AnalysisApiConfig _config;

    private static readonly JsonSerializerOptions Wire =
        new(JsonSerializerDefaults.Web);

    public ApiAttributionCodeChecker(HttpClient http, AnalysisApiConfig config)
    {
        _http = http;
        _config = config;
    }

    public async Task<AttributionCheck> CheckAsync(
        string code, CancellationToken ct = default)
    {
        try
        {
            using var req = new HttpRequestMessage(
                HttpMethod.Post, _config.BaseUrl + "/referral-code/check")
            {
                Content = System.Net.Http.Json.JsonContent.Create(
                    new { code }, options: Wire),
            };
            using var resp = await _http.SendAsync(req, ct).ConfigureAwait(false);
            var body = await resp.Content.ReadAsStringAsync(ct).ConfigureAwait(false);
            // Any non-2xx status becomes Unavailable with the numeric code, e.g. a 503 gives
            // "http_503"; only a success body is parsed.
            return resp.IsSuccessStatusCode
                ? Parse(body)
                : new AttributionCheck.Unavailable($"http_{(int)resp.StatusCode}");
        }
        catch (HttpRequestException)
        {
            return new AttributionCheck.Unavailable("network");
        }
        catch (TaskCanceledException) when (!ct.IsCancellationRequested)
        {
            return new AttributionCheck.Unavailable("timeout");
        }
    }

    // A non-object body or a missing / non-boolean `valid` is
    // Unavailable("malformed"); valid === false is Unknown. On success
    // discountPercent is kept only within (0, 100] (fractions allowed —
    // 12.5) and redeemWithinDays only as a positive integer, else null.
    public static AttributionCheck Parse(string json)
    {
        // JsonDocument.Parse throws JsonException on empty or unparseable text, which maps to
        // malformed as well.
        try
        {
            using var doc = JsonDocument.Parse(json);
            var root = doc.RootElement;
            // A missing, null or string `valid` is treated as a broken reply rather than a
            // rejection, so only an explicit false yields Unknown.
            if (root.ValueKind != JsonValueKind.Object
                || !root.TryGetProperty("valid", out var v)
                || (v.ValueKind != JsonValueKind.True
                    && v.ValueKind != JsonValueKind.False))
                return new AttributionCheck.Unavailable("malformed");
            if (!v.GetBoolean())
                return new AttributionCheck.Unknown();

            decimal? pct = null;
            // TryGetDecimal also guards against numbers too large for decimal; 0, negatives and
            // anything above 100 are dropped, while 100 and 12.5 are kept.
            if (root.TryGetProperty("discountPercent", out var p)
                && p.ValueKind == JsonValueKind.Number
                && p.TryGetDecimal(out var pv)
                && pv > 0 && pv <= 100)
                pct = pv;

            int? days = null;
            // A fractional value such as 7.5 or one beyond Int32 fails TryGetInt32 and leaves days
            // null, as does 0.
            if (root.TryGetProperty("redeemWithinDays", out var d)
                && d.ValueKind == JsonValueKind.Number
                && d.TryGetInt32(out var dv)
                && dv > 0)
                days = dv;

            return new AttributionCheck.Valid(pct, days);
        }
        catch (JsonException)
        {
            return new AttributionCheck.Unavailable("malformed");
        }
    }
}
