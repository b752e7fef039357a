using System.Net.Http.Json;
using System.Text.Json;

namespace MelraNo.Cloud.Accounts;

/// <summary>
/// Username ops against the public <c>accounts</c> table through PostgREST (v11.2 minimal flow):
/// reservation is an UPDATE of your own row relying on the unique index.
/// No server function — plain HTTPS to the SUPABASE_URL.
/// </summary>
public sealed class AccountClient : IAccountClient
{
    private readonly HttpClient _http;
    private readonly SupabaseConfig _config;

    public AccountClient(HttpClient http, SupabaseConfig config)
    {
        _http = http;
        _config = config;
    }

    /// <summary>
    /// Reads the caller's own row (filtered by id, only the <c>username</c> column) and
    /// takes <c>rows[0]</c>; no row or no username yields null.
    /// </summary>
    public async Task<UsernameResult> GetUsernameAsync(string accessToken, string userId,
        CancellationToken ct = default)
    {
        try
        {
            // The id is escaped because it sits inside the PostgREST filter; select=username keeps
            // the reply to that single column.
            var url = _config.RestUrl + "/accounts?id=eq." + Uri.EscapeDataString(userId) + "&select=username";
            using var req = new HttpRequestMessage(HttpMethod.Get, url);
            AddHeaders(req, accessToken);
            using var resp = await _http.SendAsync(req, ct).ConfigureAwait(false);
            // The body is read before the status check because the failure path pulls the error
            // code out of it.
            var body = await resp.Content.ReadAsStringAsync(ct).ConfigureAwait(false);
            if (!resp.IsSuccessStatusCode)
                return new UsernameResult.Failure(ErrorCode(body), "Lettura dell'account non riuscita.");
            // A success with an empty array or a non-string username still yields Ok with a null
            // name, meaning no username is set yet.
            return new UsernameResult.Ok(ReadFirstUsername(body));
        }
        catch (HttpRequestException e)
        {
            return new UsernameResult.Failure("network", "Connessione al server non riuscita: " + e.Message);
        }
        catch (TaskCanceledException)
        {
            return new UsernameResult.Failure("timeout", "Richiesta scaduta.");
        }
    }

    /// <summary>
    /// 409/23505 = proven collision (unique violated). We do not pre-check availability:
    /// it would only move the race, the index commit is the only definitive oracle.
    /// </summary>
    public async Task<ClaimResult> SetUsernameAsync(string accessToken, string userId,
        string username, CancellationToken ct = default)
    {
        try
        {
            var url = _config.RestUrl + "/accounts?id=eq." + Uri.EscapeDataString(userId);
            using var req = new HttpRequestMessage(HttpMethod.Patch, url)
            {
                Content = JsonContent.Create(new { username })
            };
            AddHeaders(req, accessToken);
            using var resp = await _http.SendAsync(req, ct).ConfigureAwait(false);
            // Success is decided by status alone; the body is not read, so a PATCH matching zero
            // rows also counts as Ok.
            if (resp.IsSuccessStatusCode) return new ClaimResult.Ok();
            var body = await resp.Content.ReadAsStringAsync(ct).ConfigureAwait(false);
            var code = ErrorCode(body);
            // 23505 is the PostgreSQL unique-violation code, the only signal that another account
            // already holds the name.
            return code == "23505"
                ? new ClaimResult.Taken()
                : new ClaimResult.Failure(code, "Aggiornamento dello username non riuscito.");
        }
        catch (HttpRequestException e)
        {
            return new ClaimResult.Failure("network", "Connessione al server non riuscita: " + e.Message);
        }
        catch (TaskCanceledException)
        {
            return new ClaimResult.Failure("timeout", "Richiesta scaduta.");
        }
    }

    /// <summary>
    /// TryAddWithoutValidation avoids header parsing of the raw key and bearer value; the anon key
    /// identifies the project while the bearer token scopes the row.
    /// </summary>
    private void AddHeaders(HttpRequestMessage req, string accessToken)
    {
        req.Headers.TryAddWithoutValidation("apikey", _config.AnonKey);
        req.Headers.TryAddWithoutValidation("Authorization", "Bearer " + accessToken);
    }

    /// <summary>Username of the SINGLE row PostgREST returned for this JWT, or null.</summary>
    private static string? ReadFirstUsername(string json)
    {
        try
        {
            using var doc = JsonDocument.Parse(json);
            // Anything other than a non-empty array, including an error object or malformed JSON,
            // is read as "no username".
            if (doc.RootElement.ValueKind != JsonValueKind.Array || doc.RootElement.GetArrayLength() == 0)
                return null;
            var row = doc.RootElement[0];
            return row.TryGetProperty("username", out var u) && u.ValueKind == JsonValueKind.String
                ? u.GetString() : null;
        }
        catch (JsonException) { return null; }
    }

    /// <summary>
    /// Falls back to "error" whenever the body is not a JSON object with a string code, so callers
    /// always get a non-null code.
    /// </summary>
    private static string ErrorCode(string json)
    {
        try
        {
            using var doc = JsonDocument.Parse(json);
            if (doc.RootElement.ValueKind == JsonValueKind.Object &&
                doc.RootElement.TryGetProperty("code", out var c) && c.ValueKind == JsonValueKind.String)
                return c.GetString() ?? "error";
        }
        catch (JsonException) { }
        return "error";
    }
}
