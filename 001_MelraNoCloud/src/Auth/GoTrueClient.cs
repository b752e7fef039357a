/*
 * Wraps the GoTrue auth endpoints over HttpClient and turns every reply into a result value. Calls
 * that can yield a session go through PostAuthAsync, which always sends the anon key as both
 * apikey and bearer and passes the body and HTTP status to GoTrueResponseParser. Calls with no
 * session go through SendCloudAsync, which reports any 2xx as Ok without reading the body and
 * otherwise reuses the parser only to extract an error. SignOutAsync skips both and returns a
 * bool. HttpRequestException and TaskCanceledException become "network" and "timeout" results
 * instead of being thrown.
 */
using System.Net.Http.Json;
using System.Text.Json.Serialization;

namespace MelraNo.Cloud.Auth;

/// <summary>
/// <see cref="IGoTrueClient"/> reale su GoTrue (Supabase Auth) via <see cref="HttpClient"/>.
/// Trasporto sottile: ogni metodo costruisce la richiesta, invia e delega il parsing puro a
/// <see cref="GoTrueResponseParser"/> — la logica di mapping (codici d'errore, sessione, profilo)
/// resta testabile senza rete. Eccezioni di trasporto (DNS/offline, timeout, abort del chiamante)
/// → <see cref="AuthResult.Failure"/> con codice stabile, mai un'eccezione propagata.
/// </summary>
public sealed class GoTrueClient : IGoTrueClient
{
    private readonly HttpClient _http;
    private readonly SupabaseConfig _config;
    /// <summary>
    /// The clock is read once per parsed reply; the parser uses it only when the reply lacks
    /// expires_at, as now plus expires_in seconds or else now plus one hour.
    /// </summary>
    private readonly Func<DateTimeOffset> _now;

    public GoTrueClient(HttpClient http, SupabaseConfig config, Func<DateTimeOffset>? now = null)
    {
        _http = http;
        _config = config;
        _now = now ?? (() => DateTimeOffset.UtcNow);
    }

    public Task<AuthResult> SignUpAsync(string email, string password, string? attributionCode = null, string? termsVersion = null, CancellationToken ct = default)
    {
        // The data object is sent only when at least one optional field is given. For example,
        // attributionCode "x" with termsVersion null sends data {attribution_code:"x"}, and with
        // both null the body is just email and password.
        var meta = new Dictionary<string, string>(2);
        if (attributionCode is not null) meta["attribution_code"] = attributionCode;
        if (termsVersion is not null) meta["terms_version"] = termsVersion;
        object body = meta.Count > 0
            ? new { email, password, data = meta }
            : new { email, password };
        return PostAuthAsync("/signup", body, ct);
    }

    public Task<AuthResult> SignInWithPasswordAsync(string email, string password, CancellationToken ct = default)
        => PostAuthAsync("/token?grant_type=password", new { email, password }, ct);

    public Task<AuthResult> RefreshTokenAsync(string refreshToken, CancellationToken ct = default)
        => PostAuthAsync("/token?grant_type=refresh_token", new { refresh_token = refreshToken }, ct);

    public async Task<bool> SignOutAsync(string accessToken, CancellationToken ct = default)
    {
        // Best-effort: la revoca sul server è opportunistica;
        // chi chiede lo sign-out deve pulire lo stato locale comunque → ritorna true al successo.
        try
        {
            using var req = new HttpRequestMessage(HttpMethod.Post, _config.AuthUrl + "/logout");
            req.Headers.TryAddWithoutValidation("apikey", _config.AnonKey);
            // The revoke call authenticates with the user's access token, not the anon key. A
            // non-2xx reply and a transport failure both give false.
            req.Headers.TryAddWithoutValidation("Authorization", "Bearer " + accessToken);
            using var resp = await _http.SendAsync(req, ct).ConfigureAwait(false);
            return resp.IsSuccessStatusCode;
        }
        catch (HttpRequestException) { return false; }
        catch (TaskCanceledException) { return false; }
    }

    /// <summary>
    /// Recover and resend run without a user, so SendCloudAsync gets the anon key as bearer. The
    /// /user updates below pass the caller's access token instead.
    /// </summary>
    public Task<CloudResult> RecoverAsync(string email, CancellationToken ct = default)
        => SendCloudAsync(HttpMethod.Post, "/recover", _config.AnonKey, new { email }, ct);

    /// <summary>
    /// Recovery, signup and email-change OTPs share /verify and differ only in the type field.
    /// </summary>
    public Task<AuthResult> VerifyRecoveryOtpAsync(string email, string token, CancellationToken ct = default)
        => PostAuthAsync("/verify", new { type = "recovery", email, token }, ct);

    public Task<AuthResult> VerifySignupOtpAsync(string email, string token, CancellationToken ct = default)
        => PostAuthAsync("/verify", new { type = "signup", email, token }, ct);

    public Task<CloudResult> ResendSignupOtpAsync(string email, CancellationToken ct = default)
        => SendCloudAsync(HttpMethod.Post, "/resend", _config.AnonKey, new { type = "signup", email }, ct);

    public Task<CloudResult> UpdatePasswordAsync(string accessToken, string newPassword, CancellationToken ct = default)
        => SendCloudAsync(HttpMethod.Put, "/user", accessToken, new { password = newPassword }, ct);

    public Task<CloudResult> UpdateEmailAsync(string accessToken, string newEmail, CancellationToken ct = default)
        => SendCloudAsync(HttpMethod.Put, "/user", accessToken, new { email = newEmail }, ct);

    public Task<AuthResult> VerifyEmailChangeOtpAsync(string email, string token, CancellationToken ct = default)
        => PostAuthAsync("/verify", new { type = "email_change", email, token }, ct);

    private async Task<AuthResult> PostAuthAsync(string path, object body, CancellationToken ct)
    {
        // TaskCanceledException covers both an HttpClient timeout and cancellation through ct, so
        // a caller abort is also reported as "timeout".
        try
        {
            using var req = new HttpRequestMessage(HttpMethod.Post, _config.AuthUrl + path) { Content = JsonContent.Create(body) };
            req.Headers.TryAddWithoutValidation("apikey", _config.AnonKey);
            req.Headers.TryAddWithoutValidation("Authorization", "Bearer " + _config.AnonKey);
            using var resp = await _http.SendAsync(req, ct).ConfigureAwait(false);
            var raw = await resp.Content.ReadAsStringAsync(ct).ConfigureAwait(false);
            // Passing the status lets a 2xx body holding only {"msg": ...} map to Accepted, while
            // a non-2xx body is read as an error.
            return GoTrueResponseParser.Parse(raw, _now(), (int)resp.StatusCode);
        }
        catch (HttpRequestException ex) { return new AuthResult.Failure("network", "Connessione al server non riuscita: " + ex.Message); }
        catch (TaskCanceledException) { return new AuthResult.Failure("timeout", "Richiesta scaduta."); }
    }

    private async Task<CloudResult> SendCloudAsync(HttpMethod method, string path, string bearer, object body, CancellationToken ct)
    {
        try
        {
            using var req = new HttpRequestMessage(method, _config.AuthUrl + path) { Content = JsonContent.Create(body) };
            req.Headers.TryAddWithoutValidation("apikey", _config.AnonKey);
            req.Headers.TryAddWithoutValidation("Authorization", "Bearer " + bearer);
            using var resp = await _http.SendAsync(req, ct).ConfigureAwait(false);
            // Any 2xx counts as success, and the body is not read.
            if (resp.IsSuccessStatusCode) return new CloudResult.Ok();
            var raw = await resp.Content.ReadAsStringAsync(ct).ConfigureAwait(false);
            // With no status given, the parser reads the body as an error. For example,
            // {"code":422,"msg":"..."} with no error_code becomes Failure("422", msg). A body that
            // parses to anything other than a Failure, such as a session or a profile, falls back
            // to the generic "error".
            return GoTrueResponseParser.Parse(raw, _now()) is AuthResult.Failure f
                ? new CloudResult.Failure(f.Code, f.Message)
                : new CloudResult.Failure("error", "Operazione non riuscita.");
        }
        catch (HttpRequestException ex) { return new CloudResult.Failure("network", "Connessione al server non riuscita: " + ex.Message); }
        catch (TaskCanceledException) { return new CloudResult.Failure("timeout", "Richiesta scaduta."); }
    }
}
