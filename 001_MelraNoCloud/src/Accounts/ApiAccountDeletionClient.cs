using System;
using System.Net;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Net.Http.Json;
using System.Text.Json;
using System.Threading;
using System.Threading.Tasks;
using MelraNo.Cloud.Analysis;

namespace MelraNo.Cloud.Accounts;

/// <summary>
/// Implementazione reale di <see cref="IAccountDeletionClient"/> sull'API del server (<c>DELETE /me/account</c>).
///
/// Concentra quattro cose: la costruzione e l'autorizzazione della richiesta, la
/// richiesta di riautenticazione se la sessione è troppo vecchia, il mapping degli status in un
/// <see cref="AccountDeletionResult"/>, e le eccezioni di trasporto dentro un
/// risultato tipato.
///
/// Chi la usa non vede né eccezioni di trasporto né il JSON, e sa già in che stato è la
/// cancellazione.
/// </summary>
public sealed class ApiAccountDeletionClient : IAccountDeletionClient
{
    private readonly HttpClient _http;
    private readonly AnalysisApiConfig _config;

    public ApiAccountDeletionClient(HttpClient http, AnalysisApiConfig config)
    {
        _http = http;
        _config = config;
    }

    public async Task<AccountDeletionResult> RequestDeletionAsync(
        string accessToken, CancellationToken ct = default)
    {
        string body;
        try
        {
            using var req = new HttpRequestMessage(HttpMethod.Delete,
                _config.BaseUrl + "/me/account");
            req.Headers.Authorization = new AuthenticationHeaderValue("Bearer", accessToken);
            using var resp = await _http.SendAsync(req, ct).ConfigureAwait(false);
            // The body is read before any status check because the identity-proof test needs its
            // text.
            body = await resp.Content.ReadAsStringAsync(ct).ConfigureAwait(false);

            // Prima di tutto il resto: la riautenticazione è un esito atteso.
            // Per riprovare serve una sessione del client — questo non la possiede.
            if (resp.StatusCode == HttpStatusCode.Unauthorized &&
                body.Contains("identity_proof_required", StringComparison.Ordinal))
            {
                return new AccountDeletionResult.IdentityProofRequired();
            }

            // A 401 without the identity-proof marker means the token itself was rejected, so
            // re-authenticating alone is not offered as the way out.
            if (resp.StatusCode == HttpStatusCode.Unauthorized)
                return new AccountDeletionResult.Failure("unauthorized",
                    "Sessione non valida.");

            if (resp.StatusCode == HttpStatusCode.NotFound)
                return new AccountDeletionResult.Failure("not_found",
                    "Account non trovato sul server.");

            // Any other non-success status becomes a code built from its number, for example 503
            // gives "http_503".
            if (!resp.IsSuccessStatusCode)
                return new AccountDeletionResult.Failure(
                    $"http_{(int)resp.StatusCode}", "Risposta imprevista dal server.");
        }
        catch (HttpRequestException ex)
        {
            return new AccountDeletionResult.Failure("network",
                "Connessione al server non riuscita: " + ex.Message);
        }
        catch (TaskCanceledException) when (!ct.IsCancellationRequested)
        {
            return new AccountDeletionResult.Failure("timeout", "Richiesta scaduta.");
        }

        // Reached only when the status was a success code; every other status returned above with
        // its own failure.
        WireDeletion? wire;
        try
        {
            // The Web defaults match property names case-insensitively in camelCase, so
            // "requestedAt" and "purgeAfter" fill the record.
            wire = JsonSerializer.Deserialize<WireDeletion>(body, Wire);
        }
        catch (JsonException)
        {
            // Invalid JSON is folded into the same "malformed" path as a reply missing its dates.
            wire = null;
        }

        // Una risposta riuscita senza le sue date non è un successo parziale: è una risposta
        // che non sappiamo interpretare. Restituire "accettata" a vuoto direbbe
        // all'utente che la scadenza c'è quando non abbiamo nessuna data.
        if (wire?.PurgeAfter is not { } purgeAfter || wire.RequestedAt is not { } requestedAt)
            return new AccountDeletionResult.Failure("malformed",
                "Risposta della cancellazione non riconosciuta.");

        return new AccountDeletionResult.Accepted(requestedAt, purgeAfter);
    }

    /// <summary>
    /// Shared, cached options; creating a new instance per call would rebuild serializer metadata
    /// each time.
    /// </summary>
    private static readonly JsonSerializerOptions Wire = new(JsonSerializerDefaults.Web);

    private sealed record WireDeletion(DateTimeOffset? RequestedAt, DateTimeOffset? PurgeAfter);
}

/// <summary>
/// Variante senza server: risponde sempre con un fallimento <c>no_backend</c>.
/// </summary>
public sealed class UnavailableAccountDeletionClient : IAccountDeletionClient
{
    public Task<AccountDeletionResult> RequestDeletionAsync(
        string accessToken, CancellationToken ct = default) =>
        Task.FromResult<AccountDeletionResult>(
            new AccountDeletionResult.Failure("no_backend", "Server non raggiungibile in questo ambiente."));
}
