using System.Text.Json;

namespace MelraNo.Cloud.Auth;

/// <summary>
/// Mapping puro (senza rete) del corpo di risposta di GoTrue (Supabase Auth) in un
/// <see cref="AuthResult"/>. Logica di mapping interamente testabile senza mock.
/// </summary>
public static class GoTrueResponseParser
{
    /// <summary>
    /// Fa il parsing di un body JSON GoTrue in modo puro. I rami d'errore sono verificati prima
    /// di guardare l'assenza del profilo: alcuni fallimenti non hanno né
    /// <c>access_token</c> né l'oggetto <c>user</c>.
    /// </summary>
    public static AuthResult Parse(string? json, DateTimeOffset now)
        => Parse(json, now, httpStatus: null);

    /// <summary>
    /// Come <see cref="Parse(string?,DateTimeOffset)"/> ma sa se l'HTTP era un successo: in quel
    /// caso un corpo di sole ricevute (<c>{"msg": ...}</c>, es. il reinvio OTP) NON è un
    /// codice d'errore e solo un errore esplicito produce un fallimento.
    /// </summary>
    public static AuthResult Parse(string? json, DateTimeOffset now, int? httpStatus)
    {
        // A null status counts as not OK, so the two-argument overload reads the body with the
        // error rules.
        bool httpOk = httpStatus is >= 200 and < 300;
        if (string.IsNullOrWhiteSpace(json))
        {
            return new AuthResult.Failure("empty_response", "Risposta vuota dal server di autenticazione.");
        }

        JsonDocument doc;
        try
        {
            doc = JsonDocument.Parse(json);
        }
        catch (JsonException)
        {
            return new AuthResult.Failure("parse_error", "Risposta non valida dal server di autenticazione.");
        }

        using (doc)
        {
            var root = doc.RootElement;
            if (root.ValueKind != JsonValueKind.Object)
            {
                return new AuthResult.Failure("parse_error", "Risposta inattesa dal server di autenticazione.");
            }

            // Sessione valida → Success (la sessione vince su qualunque campo "error" nello stesso payload).
            if (TryGetNonEmptyString(root, "access_token", out var accessToken))
            {
                // A missing refresh token becomes the empty string, not null, so the session
                // always carries a string.
                var refreshToken = TryGetNonEmptyString(root, "refresh_token", out var rt) ? rt : "";
                var (userId, email) = ReadUser(root);
                return new AuthResult.Success(new AuthSession(accessToken, refreshToken, ResolveExpiresAt(root, now), userId, email));
            }

            // HTTP d'errore legge il corpo come errore (400/422 code+msg, 401/403 message);
            // HTTP OK conta solo un errore esplicito: un corpo di sole ricevute ({"msg": ...}) non è un Failure.
            var error = httpOk ? ReadExplicitError(root) : ReadError(root);
            if (error is { } e)
            {
                return new AuthResult.Failure(e.Code, e.Message);
            }

            // Con email-confirmation attiva la signup risponde col profilo senza sessione;
            // identities presente e vuoto indica un indirizzo già registrato.
            if (root.TryGetProperty("id", out _) || root.TryGetProperty("user", out _) || root.TryGetProperty("email", out _))
            {
                // The profile may sit under "user" or be the root itself, as with signup while
                // e-mail confirmation is on.
                var userEl = root.TryGetProperty("user", out var u) && u.ValueKind == JsonValueKind.Object ? u : root;
                var (_, userEmail) = ReadUser(root);
                // Only an identities array that is present and empty means already registered; a
                // missing field means confirmation required.
                return IdentitiesEmpty(userEl)
                    ? new AuthResult.EmailAlreadyExists(userEmail)
                    : new AuthResult.EmailConfirmationRequired(userEmail);
            }

            // Only on HTTP OK can a lone msg become Accepted; on error statuses ReadError has
            // already claimed msg.
            if (httpOk && TryGetNonEmptyString(root, "msg", out var msg))
            {
                return new AuthResult.Accepted(msg);
            }
            return new AuthResult.Failure("unknown", "Risposta non riconosciuta dal server di autenticazione.");
        }
    }

    private static DateTimeOffset ResolveExpiresAt(JsonElement root, DateTimeOffset now)
    {
        if (root.TryGetProperty("expires_at", out var ea)
            && ea.ValueKind == JsonValueKind.Number
            && ea.TryGetInt64(out var epoch))
        {
            // expires_at is absolute epoch seconds and takes priority over expires_in.
            return DateTimeOffset.FromUnixTimeSeconds(epoch);
        }
        if (root.TryGetProperty("expires_in", out var ei)
            && ei.ValueKind == JsonValueKind.Number
            && ei.TryGetInt64(out var secs))
        {
            // expires_in is relative to the injected clock; for example expires_in 3600 with now
            // at 10:00 gives 11:00.
            return now.AddSeconds(secs);
        }
        return now.AddHours(1); // fallback: un'ora
    }

    // Un user con "identities" presente e vuoto corrisponde a un indirizzo già registrato.
    private static bool IdentitiesEmpty(JsonElement userEl)
        => userEl.TryGetProperty("identities", out var ids)
           && ids.ValueKind == JsonValueKind.Array
           && ids.GetArrayLength() == 0;

    private static (string UserId, string? Email) ReadUser(JsonElement root)
    {
        var userEl = root.TryGetProperty("user", out var u) && u.ValueKind == JsonValueKind.Object ? u : root;
        // A missing id yields the empty string, while a missing email yields null.
        var userId = TryGetNonEmptyString(userEl, "id", out var id) ? id : "";
        var email = TryGetNonEmptyString(userEl, "email", out var em) ? em : null;
        return (userId, email);
    }

    /// <summary>
    /// Cattura l'errore da una risposta HTTP d'errore. Supabase usa più forme a seconda dell'endpoint:
    /// {error, error_description} (OAuth) · {code:400, error_code, msg} (stile GoTrue) ·
    /// {code:422, msg} · {code:401, message} · {error:"..."} · fallback su "message"/"code" numerico.
    /// </summary>
    private static (string Code, string Message)? ReadError(JsonElement root)
    {
        // OAuth-style
        if (TryGetNonEmptyString(root, "error_description", out var desc))
        {
            // With no "error" field the code falls back to the generic "error".
            var code = TryGetNonEmptyString(root, "error", out var e) ? e : "error";
            return (code, desc);
        }

        // GoTrue-style: {code:400, error_code:"weak_password", msg:"Password should be at least 6 characters"}
        if (TryGetNonEmptyString(root, "msg", out var msg))
        {
            // Without error_code the numeric code is used as text, for example {code:422,
            // msg:"..."} gives code "422".
            var code = TryGetNonEmptyString(root, "error_code", out var ec) ? ec : CodeFromNumber(root);
            return (code, msg);
        }

        // {code:422, message:"..."} con almeno un segnale d'errore reale (error_code o code ≥ 400):
        // un payload {"message":"..."} NUDO non diventa un errore.
        if (TryGetNonEmptyString(root, "message", out var message) && HasErrorSignal(root))
        {
            var code = TryGetNonEmptyString(root, "error_code", out var ec) ? ec : CodeFromNumber(root);
            return (code, message);
        }

        // {error:"invalid_grant"} senza description → code = message = error
        if (TryGetNonEmptyString(root, "error", out var err))
        {
            return (err, err);
        }

        return null;
    }

    // Su un 2xx conta solo un errore esplicito: un {"msg": ...} o {"message": ...} leggibile senza
    // codice d'errore è un esito, mai un Failure.
    private static (string Code, string Message)? ReadExplicitError(JsonElement root)
    {
        if (TryGetNonEmptyString(root, "error_description", out var desc))
        {
            var code = TryGetNonEmptyString(root, "error", out var e) ? e : "error";
            return (code, desc);
        }
        // On a 2xx only error_code, error_description or error marks a failure; the message falls
        // back to the code itself.
        if (TryGetNonEmptyString(root, "error_code", out var ec))
        {
            var msg = TryGetNonEmptyString(root, "msg", out var m) ? m
                : TryGetNonEmptyString(root, "message", out var message) ? message
                : ec;
            return (ec, msg);
        }
        if (TryGetNonEmptyString(root, "error", out var err))
        {
            return (err, err);
        }
        return null;
    }

    // Segnale d'errore reale in un corpo con "message": un error_code, o code numerico ≥ 400.
    private static bool HasErrorSignal(JsonElement root)
    {
        // Any error_code counts, whatever its type or value.
        if (root.TryGetProperty("error_code", out _)) return true;
        // A code below 400 or given as a string is not an error signal.
        if (root.TryGetProperty("code", out var c) && c.ValueKind == JsonValueKind.Number
            && c.TryGetInt64(out var n) && n >= 400)
        {
            return true;
        }
        return false;
    }

    private static string CodeFromNumber(JsonElement root)
    {
        if (root.TryGetProperty("code", out var c) && c.ValueKind == JsonValueKind.Number)
        {
            // The raw JSON text is used, so 422.0 stays "422.0" rather than being normalised.
            return c.GetRawText();
        }
        return "error";
    }

    private static bool TryGetNonEmptyString(JsonElement el, string prop, out string value)
    {
        value = "";
        // Non-string values such as numbers or null count as absent.
        if (el.TryGetProperty(prop, out var p) && p.ValueKind == JsonValueKind.String)
        {
            var s = p.GetString();
            if (!string.IsNullOrEmpty(s))
            {
                value = s;
                return true;
            }
        }
        return false;
    }
}
