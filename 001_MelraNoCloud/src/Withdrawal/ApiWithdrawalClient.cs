using System.Net;
using System.Net.Http.Headers;
using System.Net.Http.Json;
using System.Text.Json;
using MelraNo.Cloud.Analysis;

namespace MelraNo.Cloud.Withdrawal;

/// <summary>Client HTTP del recesso.</summary>
public sealed class ApiWithdrawalClient : IWithdrawalClient
{
    private readonly HttpClient _http;
    private readonly AnalysisApiConfig _config;

    /// <summary>camelCase e lettura senza distinzione di maiuscole (JsonSerializerDefaults.Web).</summary>
    private static readonly JsonSerializerOptions Wire = new(JsonSerializerDefaults.Web);

    /// <summary>Codice di rifiuto quando l'identità non è verificata.</summary>
    private const string IdentityProofRequiredCode = "identity_proof_required";

    /// <summary>Crea il client sull'endpoint noto e sulla connessione fornita.</summary>
    public ApiWithdrawalClient(HttpClient http, AnalysisApiConfig config)
    {
        _http = http;
        _config = config;
    }

    public async Task<WithdrawalListResult> GetAsync(string accessToken,
        CancellationToken ct = default)
    {
        var (status, body, fail) = await SendAsync(HttpMethod.Get, accessToken, null, ct)
            .ConfigureAwait(false);
        // The transport failure must be checked first. On that path the status is 0 and the body
        // is empty, so the status checks below would give misleading results.
        if (fail != null) { return new WithdrawalListResult.Failure(fail.Value.Code, fail.Value.Message); }
        if (status == HttpStatusCode.Unauthorized)
        {
            return new WithdrawalListResult.Failure("unauthorized", "Sessione non valida.");
        }
        if ((int)status is >= 200 and < 300)
        {
            var list = ToList(TryRead<WireList>(body));
            return list is null
                ? new WithdrawalListResult.Failure("malformed", "Elenco dei contratti recedibili non riconosciuto.")
                : new WithdrawalListResult.Ok(list);
        }
        var refusal = TryRead<WireRefusal>(body);
        // A non-2xx answer without a readable code becomes a generic failure that carries the
        // status, for example 503 gives "http_503". A code with no reason is still treated as a
        // refusal, with an empty reason.
        return refusal?.Code is null
            ? new WithdrawalListResult.Failure($"http_{(int)status}", "Risposta imprevista dal server.")
            : new WithdrawalListResult.Refused(refusal.Code, refusal.Reason ?? "");
    }

    public async Task<WithdrawalSubmitResult> SubmitAsync(string accessToken,
        string kind, string reference, string name, CancellationToken ct = default)
    {
        // The Web defaults send these as the camelCase fields kind, reference and name.
        var payload = new { kind, reference, name };
        var (status, body, fail) = await SendAsync(HttpMethod.Post, accessToken, payload, ct)
            .ConfigureAwait(false);
        if (fail != null) { return new WithdrawalSubmitResult.Failure(fail.Value.Code, fail.Value.Message); }
        // A 401 on submit has two meanings. An "error" field equal to identity_proof_required asks
        // for identity proof; any other 401, or a body that cannot be read, is an expired session.
        if (status == HttpStatusCode.Unauthorized)
        {
            // Sessione scaduta oppure identità non verificata: il server lo indica.
            return TryRead<WireError>(body)?.Error == IdentityProofRequiredCode
                ? new WithdrawalSubmitResult.IdentityProofRequired()
                : new WithdrawalSubmitResult.Failure("unauthorized", "Sessione non valida.");
        }
        if ((int)status is >= 200 and < 300)
        {
            var done = TryRead<WireDone>(body);
            // Istante di invio ed effetto sono la parte vincolante della conferma:
            // assenti o indecifrabili, la prova è malformata — non si dice all'utente
            // che la dichiarazione è stata registrata.
            return done?.SubmittedAtUtc is { } at && done.Effect is { Length: > 0 } effect
                ? new WithdrawalSubmitResult.Ok(WireTime.ToUtc(at),
                    done.AlreadySubmitted ?? false, effect,
                    WireTime.ToUtc(done.PurgeAfterUtc))
                : new WithdrawalSubmitResult.Failure("malformed",
                    "Risposta della dichiarazione non riconosciuta.");
        }
        var refusal = TryRead<WireRefusal>(body);
        return refusal?.Code is null
            ? new WithdrawalSubmitResult.Failure($"http_{(int)status}", "Risposta imprevista dal server.")
            : new WithdrawalSubmitResult.Refused(refusal.Code, refusal.Reason ?? "");
    }

    /// <summary>Proietta il corpo sull'elenco dell'app. Un contratto senza data di
    /// conclusione non è calcolabile né mostrabile e fa scartare l'intero corpo —
    /// mai un elenco parziale spacciato per completo.</summary>
    private static WithdrawalList? ToList(WireList? wire)
    {
        if (wire?.Contracts is not { } wireContracts) { return null; }

        // The capacity is preset from the wire count, because on success every entry is kept.
        var contracts = new List<WithdrawalContract>(wireContracts.Count);
        foreach (var w in wireContracts)
        {
            // The contract is accepted only if every field is present, the template contains the
            // literal {{nome}} placeholder, and the consequences text is not blank. One bad
            // contract rejects the whole body.
            if (w is not { Kind.Length: > 0, Reference.Length: > 0,
                           ConcludedAtUtc: { } concluded,
                           LastDay: { } lastDay,
                           StatementTemplate: { } template,
                           ProofRequired: { } proofRequired,
                           Consequences: { } consequences }
                || !template.Contains("{{nome}}", StringComparison.Ordinal)
                || string.IsNullOrWhiteSpace(consequences))
            {
                // Senza DTC o modello di dichiarazione non c'è un contratto mostrabile.
                return null;
            }
            contracts.Add(new WithdrawalContract(w.Kind, w.Reference,
                WireTime.ToUtc(concluded), lastDay, w.AmountCents, w.Currency,
                template, proofRequired, consequences));
        }
        // Un elenco con contratti ma senza l'email dell'account non è attendibile: non si
        // inventa uno stato locale a sostituzione del server.
        if (contracts.Count > 0 && string.IsNullOrWhiteSpace(wire.Email))
        {
            return null;
        }
        return new WithdrawalList(wire.Email, contracts);
    }

    /// <summary>Invio a rete e mapping degli errori di trasporto comuni. Restituisce
    /// o il corpo decodificabile o un fallimento già pronto.</summary>
    private async Task<(HttpStatusCode Status, string Body,
            (string Code, string Message)? Fail)>
        SendAsync(HttpMethod method, string accessToken, object? payload, CancellationToken ct)
    {
        try
        {
            // The path is appended as-is, so BaseUrl must not end with a slash.
            using var req = new HttpRequestMessage(method, _config.BaseUrl + "/me/withdrawal");
            if (payload is not null) { req.Content = JsonContent.Create(payload, null, Wire); }
            req.Headers.Authorization = new AuthenticationHeaderValue("Bearer", accessToken);
            using var resp = await _http.SendAsync(req, ct).ConfigureAwait(false);
            // The body is read for every status because refusals and 401 answers carry their
            // details in JSON.
            var body = await resp.Content.ReadAsStringAsync(ct).ConfigureAwait(false);
            return (resp.StatusCode, body, null);
        }
        catch (HttpRequestException ex)
        {
            // The status and body are placeholders. Callers only look at Fail when it is set.
            return (0, "", ("network", "Connessione al server non riuscita: " + ex.Message));
        }
        catch (TaskCanceledException) when (!ct.IsCancellationRequested)
        {
            return (0, "", ("timeout", "Richiesta scaduta."));
        }
    }

    private static T? TryRead<T>(string body) where T : class
    {
        // Unreadable JSON gives null instead of an exception. Every caller already treats null as
        // a malformed or unexpected answer.
        try { return JsonSerializer.Deserialize<T>(body, Wire); }
        catch (JsonException) { return null; }
    }

    // ---------------- DTO wire -----------------------------------------------

    private sealed record WireList(string? Email, List<WireContract>? Contracts);

    /// <summary>
    /// AmountCents and Currency are not validated. They are passed through even when absent.
    /// </summary>
    private sealed record WireContract(string? Kind, string? Reference,
        DateTime? ConcludedAtUtc, DateOnly? LastDay, long? AmountCents,
        string? Currency, string? StatementTemplate, bool? ProofRequired,
        string? Consequences);

    /// <summary>
    /// Every field is nullable so that a missing value can be told apart from a default. A zero
    /// timestamp must not pass as a real confirmation.
    /// </summary>
    private sealed record WireDone(DateTime? SubmittedAtUtc, bool? AlreadySubmitted,
        string? Effect, DateTime? PurgeAfterUtc);

    private sealed record WireRefusal(string? Code, string? Reason);

    private sealed record WireError(string? Error);
}
