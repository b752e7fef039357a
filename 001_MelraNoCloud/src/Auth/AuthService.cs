using MelraNo.Core.Diagnostics;

namespace MelraNo.Cloud.Auth;

/// <summary>
/// Auth Supabase: login, registrazione, conferma dell'email con codice,
/// recupero password, sessione persistente con refresh.
///
/// "Sempre ripartibile" per app standalone e per l'overlay: tutti i metodi
/// sono idempotenti e tollerano rete assente — la sessione salvata resta
/// valida finche' il refresh token regge; solo se muore si ritorna a
/// "non autenticato", senza crash e senza bloccare l'uso in sala.
/// </summary>
public sealed class AuthService
{
    private readonly IGoTrueClient _client;
    private readonly ISessionStore _store;
    private readonly Func<DateTimeOffset> _now;
    private readonly IActivityLog _log;
    /// <summary>
    /// When null, the discount-code check is off: CheckAttributionCodeAsync returns null and
    /// SignUpAsync sends the code to the server unchecked.
    /// </summary>
    private readonly IAttributionCodeChecker? _codes;

    /// <summary>
    /// Codici di errore del check del codice sconto, distinti per «letto e
    /// non valido» da «non verificabile adesso». <see cref="SignUpAsync"/>
    /// blocca fail-closed su entrambi: il secondo non registra in silenzio
    /// senza codice.
    /// </summary>
    public const string AttributionUnknown = "attribution_unknown";
    public const string AttributionUnavailable = "attribution_unavailable";

    public AuthService(
        IGoTrueClient client,
        ISessionStore store,
        Func<DateTimeOffset>? now = null,
        IActivityLog? log = null,
        IAttributionCodeChecker? codes = null)
    {
        _client = client;
        _store = store;
        // The clock is injectable. It is read only to decide whether the access token needs
        // refreshing.
        _now = now ?? (() => DateTimeOffset.UtcNow);
        // Replacing a null log with NullActivityLog lets every call site log without null checks.
        _log = log ?? NullActivityLog.Instance;
        _codes = codes;
    }

    /// <summary>
    /// Risolve il codice sconto contro il catalogo. <c>null</c> se il campo
    /// e' vuoto o il controllo non e' configurato.
    /// </summary>
    public async Task<AttributionCheck?> CheckAttributionCodeAsync(
        string? raw, CancellationToken ct = default)
    {
        var code = NormalizeAttributionCode(raw);
        // Normalising first means a blank or whitespace-only field never reaches the checker.
        if (code is null || _codes is null) return null;
        return await _codes.CheckAsync(code, ct).ConfigureAwait(false);
    }

    /// <summary>Sessione corrente, null se non autenticato.</summary>
    public AuthSession? Current { get; private set; }

    public bool IsAuthenticated => Current is not null;

    /// <summary>Scatta quando lo stato di autenticazione cambia (login, logout, sessione scaduta).</summary>
    public event Action? StateChanged;

    // -----------------------------------------------------------------
    // Operazioni utente
    // -----------------------------------------------------------------

    public async Task<AuthResult> LoginAsync(
        string email, string password, CancellationToken ct = default)
    {
        // The email error is reported before the password error. Login checks only that a password
        // is present, not its length.
        var invalid = FirstInvalid(AuthValidation.ValidateEmail(email),
                                   AuthValidation.ValidatePasswordPresent(password));
        if (invalid is not null) return new AuthResult.Failure(invalid, DiagnosticFor(invalid));

        // The email is trimmed but the password is sent exactly as typed, so spaces in it count.
        var result = await _client.SignInWithPasswordAsync(email.Trim(), password, ct)
                                  .ConfigureAwait(false);
        if (result is AuthResult.Success ok)
        {
            // AdoptAsync sets Current, persists the session and raises StateChanged.
            await AdoptAsync(ok.Session, ct).ConfigureAwait(false);
            // Mai le credenziali: solo l'esito.
            _log.Info("Login effettuato");
        }
        else if (result is AuthResult.Failure fail)
        {
            // Only the failure code is logged, never the email or the message.
            _log.Warn($"Login fallito [{fail.Code}]");
        }
        return result;
    }

    public async Task<AuthResult> SignUpAsync(
        string email, string password,
        string? attributionCode = null, string? termsVersion = null,
        CancellationToken ct = default)
    {
        var invalid = FirstInvalid(AuthValidation.ValidateEmail(email),
                                   AuthValidation.ValidatePassword(password));
        if (invalid is not null) return new AuthResult.Failure(invalid, DiagnosticFor(invalid));

        // The code is normalised once, so the value checked and the value sent to the server are
        // the same.
        var code = NormalizeAttributionCode(attributionCode);

        // Check anticipato del codice sconto: si dice SUBITO se e' valido,
        // prima ancora dell'email di conferma. Fail-closed: se non si riesce
        // a verificare, la registrazione non parte in silenzio senza codice.
        if (code is not null)
        {
            // Only Unknown and Unavailable stop the signup. A null result (no checker) or any
            // other outcome falls through and continues.
            switch (await CheckAttributionCodeAsync(code, ct).ConfigureAwait(false))
            {
                case AttributionCheck.Unknown:
                    _log.Info("Signup fermato: codice di attribuzione non riconosciuto");
                    return new AuthResult.Failure(AttributionUnknown,
                        "Codice sconto non riconosciuto.");
                case AttributionCheck.Unavailable u:
                    _log.Warn($"Signup fermato: controllo del codice non riuscito [{u.Code}]");
                    return new AuthResult.Failure(AttributionUnavailable,
                        "Controllo del codice non riuscito.");
            }
            // Solo l'esistenza del codice negli eventi — mai la mail.
            _log.Info("Signup con codice di attribuzione");
        }

        // Only a Success adopts a session. Any other result is returned as is, with Current
        // unchanged.
        var result = await _client.SignUpAsync(email.Trim(), password, code, termsVersion, ct)
                                  .ConfigureAwait(false);
        if (result is AuthResult.Success ok)
        {
            await AdoptAsync(ok.Session, ct).ConfigureAwait(false);
        }
        return result;
    }

    public async Task<AuthResult> ConfirmSignUpAsync(
        string email, string otp, CancellationToken ct = default)
    {
        var emailCheck = AuthValidation.ValidateEmail(email);
        // ErrorCode is non-null here because every failing result is built through
        // ValidationResult.Invalid.
        if (!emailCheck.Ok) return new AuthResult.Failure(emailCheck.ErrorCode!, DiagnosticFor(emailCheck.ErrorCode!));
        // The OTP is checked only for being non-blank. It is trimmed before sending and its format
        // is left to the server.
        if (string.IsNullOrWhiteSpace(otp)) return new AuthResult.Failure("validation.otp_required", DiagnosticFor("validation.otp_required"));

        var result = await _client.VerifySignupOtpAsync(email.Trim(), otp.Trim(), ct)
                                  .ConfigureAwait(false);
        if (result is AuthResult.Success ok)
        {
            await AdoptAsync(ok.Session, ct).ConfigureAwait(false);
            _log.Info("Registrazione confermata");
        }
        else if (result is AuthResult.Failure fail)
        {
            _log.Warn($"Conferma registrazione fallita [{fail.Code}]");
        }
        return result;
    }

    public async Task<CloudResult> ResendSignUpCodeAsync(string email, CancellationToken ct = default)
    {
        var invalid = AuthValidation.ValidateEmail(email);
        if (!invalid.Ok) return Invalid(invalid.ErrorCode!);
        return await _client.ResendSignupOtpAsync(email.Trim(), ct).ConfigureAwait(false);
    }

    /// <summary>
    /// Normalizza il codice sconto prima dell'invio: trim, al massimo 64
    /// caratteri, vuoto → null.
    /// </summary>
    private static string? NormalizeAttributionCode(string? raw)
    {
        if (string.IsNullOrWhiteSpace(raw)) return null;
        var t = raw.Trim();
        // Example: "  ABC  " becomes "ABC"; a 70-character code keeps its first 64 characters.
        return t.Length <= 64 ? t : t[..64];
    }

    // -----------------------------------------------------------------
    // Sessione (avvio, refresh, logout)
    // -----------------------------------------------------------------

    /// <summary>
    /// Da chiamare all'avvio app: tenta il ripristino della sessione salvata.
    /// Una sessione non valida o la rete assente lasciano l'app senza auth
    /// (<see cref="StartupAuth.NeedsLogin"/>), senza bloccare l'uso.
    /// </summary>
    public async Task<StartupAuth> StartOnlineSessionAsync(CancellationToken ct = default)
    {
        // With nothing stored, no network call is made.
        var stored = await _store.LoadAsync(ct).ConfigureAwait(false);
        if (stored is null) return StartupAuth.NeedsLogin;

        // The stored session is always refreshed at start-up, whatever its expiry, because the
        // saved access token may be stale.
        var refreshed = await _client.RefreshTokenAsync(stored.RefreshToken, ct)
                                     .ConfigureAwait(false);
        switch (refreshed)
        {
            case AuthResult.Success ok:
                await AdoptAsync(ok.Session, ct).ConfigureAwait(false);
                _log.Info("Sessione ripristinata all'avvio");
                return StartupAuth.Authenticated;
            // On "network" or "timeout" the stored session stays on disk but Current stays null,
            // so IsAuthenticated is false until a later successful refresh or login.
            case AuthResult.Failure fail when IsNetworkError(fail.Code):
                _log.Warn("Avvio offline: sessione conservata");
                return StartupAuth.Offline; // tengo la sessione: lavoro annotato offline
            default:
                // Any other result clears the store, so the next start-up does not retry a dead
                // refresh token.
                await ClearAsync(ct).ConfigureAwait(false); // rifresh rifiutato: sessione morta
                _log.Info("Sessione non valida all'avvio: login richiesto");
                return StartupAuth.NeedsLogin;
        }
    }

    /// <summary>
    /// Only these two codes count as network errors. Every other code is treated as a rejection.
    /// </summary>
    public static bool IsNetworkError(string code) =>
        code is "network" or "timeout";

    /// <summary>
    /// «Email non confermata»: GoTrue rifiuta il login finche' l'indirizzo non
    /// e' confermato (codice <c>email_not_confirmed</c>). E' un caso normale
    /// del signup, non un errore da sala: serve a portare al rinvio del codice
    /// invece che al messaggio generico.
    /// </summary>
    public static bool IsEmailNotConfirmed(AuthResult.Failure failure)
    {
        // Codes and messages are matched as case-insensitive substrings, so prefixed codes and
        // both English and Italian server messages match. "non confermat" covers both "confermato"
        // and "confermata".
        return failure.Code.Contains("email_not_confirmed", StringComparison.OrdinalIgnoreCase)
            || failure.Message.Contains("not confirmed", StringComparison.OrdinalIgnoreCase)
            || failure.Message.Contains("non confermat", StringComparison.OrdinalIgnoreCase);
    }

    /// <summary>
    /// «Account sospeso»: il server ha bannato l'account (codice
    /// <c>user_banned</c>, messaggio «User is banned»).
    /// </summary>
    public static bool IsAccountInactive(AuthResult.Failure failure)
    {
        // Same matching rule as IsEmailNotConfirmed: a substring of the code or of the message.
        return failure.Code.Contains("user_banned", StringComparison.OrdinalIgnoreCase)
            || failure.Message.Contains("is banned", StringComparison.OrdinalIgnoreCase);
    }

    /// <summary>
    /// Access token valido da usare al volo: rinnova se in scadenza,
    /// null se non autenticato o se il refresh fallisce (caller in modalita'
    /// degradata).
    /// </summary>
    public async Task<string?> GetValidAccessTokenAsync(CancellationToken ct = default)
    {
        if (Current is null) return null;
        // The token is reused until 60 seconds (RefreshSkew) before it expires.
        if (!Current.NeedsRefresh(_now()))
        {
            return Current.AccessToken;
        }
        // A rejected refresh clears the session; a network error keeps it, as at start-up.
        var refreshed = await _client.RefreshTokenAsync(Current.RefreshToken, ct)
                                     .ConfigureAwait(false);
        if (refreshed is AuthResult.Success ok)
        {
            await AdoptAsync(ok.Session, ct).ConfigureAwait(false);
            return ok.Session.AccessToken;
        }
        if (refreshed is AuthResult.Failure fail && IsNetworkError(fail.Code)) return null;
        await ClearAsync(ct).ConfigureAwait(false);
        return null;
    }

    public async Task LogoutAsync(CancellationToken ct = default)
    {
        // The token is captured before ClearAsync sets Current to null.
        var token = Current?.AccessToken;
        if (token is not null)
        {
            // The sign-out result is ignored; the local session is cleared either way.
            await _client.SignOutAsync(token, ct).ConfigureAwait(false); // best effort
        }
        // This also runs without a session, so StateChanged is raised even then.
        await ClearAsync(ct).ConfigureAwait(false);
        _log.Info("Logout");
    }

    // -----------------------------------------------------------------
    // Recupero password (codice email)
    // -----------------------------------------------------------------

    public async Task<CloudResult> StartPasswordResetAsync(string email, CancellationToken ct = default)
    {
        var invalid = AuthValidation.ValidateEmail(email);
        if (!invalid.Ok) return Invalid(invalid.ErrorCode!);
        return await _client.RecoverAsync(email.Trim(), ct).ConfigureAwait(false);
    }

    public async Task<CloudResult> CompletePasswordResetAsync(
        string email, string otp, string newPassword, CancellationToken ct = default)
    {
        // The new password is checked locally before the OTP and before any network call.
        var invalid = AuthValidation.ValidatePassword(newPassword);
        if (!invalid.Ok) return Invalid(invalid.ErrorCode!);
        if (string.IsNullOrWhiteSpace(otp)) return Invalid("validation.otp_required");

        // The session returned by this verification is used only for the password update. It is
        // never adopted, so Current and the store stay unchanged.
        var verified = await _client.VerifyRecoveryOtpAsync(email.Trim(), otp.Trim(), ct)
                                    .ConfigureAwait(false);
        // A result that is neither Success nor Failure maps to "recovery_failed".
        if (verified is not AuthResult.Success ok)
        {
            return verified is AuthResult.Failure f
                ? new CloudResult.Failure(f.Code, f.Message)
                : new CloudResult.Failure("recovery_failed", "Codice non valido o scaduto.");
        }
        // La sessione restituita dalla verifica abilita l'aggiornamento password.
        return await _client.UpdatePasswordAsync(ok.Session.AccessToken, newPassword, ct)
                            .ConfigureAwait(false);
    }

    // -----------------------------------------------------------------
    // Cambio password (da loggato, dopo re-login di conferma)
    // -----------------------------------------------------------------

    /// <summary>
    /// Ri-autentica con la password attuale (conferma dal modale «Modifica
    /// profilo»). La sessione resta QUELLA di prima. Usa l'email della
    /// sessione corrente; senza sessione o in assenza di email restituisce un
    /// fallimento, mai un crash.
    /// </summary>
    public async Task<AuthResult> ReauthenticateAsync(
        string password, CancellationToken ct = default)
    {
        var email = Current?.Email;
        if (email is null || string.IsNullOrWhiteSpace(email))
        {
            return new AuthResult.Failure("no_session",
                "Sessione non valida: accedi di nuovo.");
        }
        // Solo verifica della password: nessun adottamento di sessioni — le
        // credenziali non si annotano.
        return await _client.SignInWithPasswordAsync(email, password, ct).ConfigureAwait(false);
    }

    /// <summary>
    /// Cambio password da «Modifica profilo»: re-login di conferma con la
    /// password attuale, aggiornamento della password, poi <b>login di
    /// nuovo</b> con la nuova password. Le verifiche locali passano prima di
    /// qualunque rete. Se il re-login successivo al cambio fallisce la
    /// sessione viene ripulita.
    /// </summary>
    public async Task<CloudResult> ChangePasswordAsync(
        string currentPassword, string newPassword, CancellationToken ct = default)
    {
        var email = Current?.Email;
        if (email is null || string.IsNullOrWhiteSpace(email))
        {
            return new CloudResult.Failure("no_session",
                "Sessione non valida: accedi di nuovo.");
        }

        // Every local check runs before any network call. The same-password check is ordinal, so
        // it is case-sensitive.
        var invalid = AuthValidation.ValidatePassword(newPassword);
        if (!invalid.Ok) return Invalid(invalid.ErrorCode!);
        if (string.Equals(currentPassword, newPassword, StringComparison.Ordinal))
        {
            return Invalid("validation.password_same");
        }

        // The token for the update comes from this fresh sign-in, not from Current.AccessToken.
        var verified = await _client.SignInWithPasswordAsync(email, currentPassword, ct)
                                    .ConfigureAwait(false);
        if (verified is not AuthResult.Success ok)
        {
            // Network errors keep their own code so the caller can tell "offline" from "wrong
            // password". Every other failure becomes "current_password".
            if (verified is AuthResult.Failure { Code: var code, Message: var message }
                && IsNetworkError(code))
            {
                return new CloudResult.Failure(code, message);
            }
            _log.Warn("Cambio password: password attuale non corretta");
            return new CloudResult.Failure("current_password",
                "Password attuale non corretta.");
        }

        var updated = await _client.UpdatePasswordAsync(
            ok.Session.AccessToken, newPassword, ct).ConfigureAwait(false);
        // If the update fails, Current is untouched and the old password remains the valid one.
        if (updated is not CloudResult.Ok) return updated;

        // Re-login con la NUOVA password: la nuova sessione e' quella
        // definitiva (access+refresh aggiornati e persistiti dall'adottamento).
        var relogin = await _client.SignInWithPasswordAsync(email, newPassword, ct)
                                   .ConfigureAwait(false);
        if (relogin is AuthResult.Success rok)
        {
            await AdoptAsync(rok.Session, ct).ConfigureAwait(false);
            _log.Info("Password aggiornata");
            return new CloudResult.Ok();
        }
        // The password has already changed on the server at this point. Clearing forces a login
        // with the new one.
        await ClearAsync(ct).ConfigureAwait(false);
        return new CloudResult.Failure("relogin_failed",
            "Password cambiata. Accedi di nuovo con la nuova password.");
    }

    // -----------------------------------------------------------------
    // Cambio email
    // -----------------------------------------------------------------

    public async Task<CloudResult> ChangeEmailAsync(
        string newEmail, CancellationToken ct = default)
    {
        var token = Current?.AccessToken;
        // A null Current yields a null token, so this check covers the no-session case too.
        if (string.IsNullOrWhiteSpace(token))
            return new CloudResult.Failure("no_session",
                "Sessione non valida: accedi di nuovo.");

        var invalid = AuthValidation.ValidateEmail(newEmail);
        if (!invalid.Ok) return Invalid(invalid.ErrorCode!);
        // The non-null token proves Current is non-null. The comparison ignores case and uses the
        // trimmed new address.
        if (string.Equals(newEmail.Trim(), Current!.Email, StringComparison.OrdinalIgnoreCase))
            return Invalid("validation.email_invalid"); // uguale alla corrente

        // Current.Email stays the old address until ConfirmEmailChangeAsync adopts a new session.
        return await _client.UpdateEmailAsync(token, newEmail.Trim(), ct).ConfigureAwait(false);
    }

    public async Task<CloudResult> ConfirmEmailChangeAsync(
        string email, string otp, CancellationToken ct = default)
    {
        var emailCheck = AuthValidation.ValidateEmail(email);
        if (!emailCheck.Ok) return Invalid(emailCheck.ErrorCode!);
        if (string.IsNullOrWhiteSpace(otp)) return Invalid("validation.otp_required");

        var verified = await _client.VerifyEmailChangeOtpAsync(email.Trim(), otp.Trim(), ct)
                                    .ConfigureAwait(false);
        if (verified is AuthResult.Success ok)
        {
            // The adopted session carries the confirmed address.
            await AdoptAsync(ok.Session, ct).ConfigureAwait(false);
            return new CloudResult.Ok();
        }
        if (verified is AuthResult.Failure fail)
        {
            if (IsNetworkError(fail.Code)) return new CloudResult.Failure(fail.Code, fail.Message);
            _log.Warn($"Cambio email: codice rifiutato ({fail.Code})");
            return new CloudResult.Failure(fail.Code, fail.Message);
        }
        return new CloudResult.Ok(); // accettato senza nuova sessione
    }

    private async Task AdoptAsync(AuthSession session, CancellationToken ct)
    {
        // Current is set before persisting. StateChanged is raised only after the save completes.
        Current = session;
        await _store.SaveAsync(session, ct).ConfigureAwait(false);
        StateChanged?.Invoke();
    }

    private async Task ClearAsync(CancellationToken ct)
    {
        // The same order as AdoptAsync: in memory first, then the store, then the event.
        Current = null;
        await _store.ClearAsync(ct).ConfigureAwait(false);
        StateChanged?.Invoke();
    }

    /// <summary>
    /// The first failure in argument order wins. With no arguments the result is null.
    /// </summary>
    private static string? FirstInvalid(params ValidationResult[] results)
    {
        foreach (var r in results)
        {
            if (!r.Ok) return r.ErrorCode;
        }
        return null;
    }

    private static CloudResult Invalid(string code) => new CloudResult.Failure(code, DiagnosticFor(code));

    /// <summary>
    /// Example: "validation.email_required" becomes "Validazione non superata:
    /// validation.email_required".
    /// </summary>
    private static string DiagnosticFor(string code) => $"Validazione non superata: {code}";
}
