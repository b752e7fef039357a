using System.Text.RegularExpressions;

namespace MelraNo.Cloud.Auth;

/// <summary>
/// Esito di una validazione locale: codice d'errore separato dal testo,
/// <c>null</c> = input valido.
/// </summary>
public readonly record struct ValidationResult(bool Ok, string? ErrorCode)
{
    /// <summary>
    /// Results from Invalid always carry a non-null ErrorCode.
    /// </summary>
    public static ValidationResult Invalid(string errorCode) => new(false, errorCode);

    /// <summary>
    /// A single shared instance, with ErrorCode null.
    /// </summary>
    public static ValidationResult Valid { get; } = new(true, null);
}

/// <summary>
/// Codici di errore delle validazioni locali in due famiglie:
/// <b>vuoto</b> = campo obbligatorio (<c>*_required</c>), <b>non conforme</b>
/// = dato malformato (<c>*_invalid</c> / <c>*_too_short</c> / <c>*_same</c>).
/// Nessun messaggio italiano qui: il testo lo risolve la UI sulla chiave.
/// </summary>
public static class AuthValidationCodes
{
    public const string EmailRequired = "validation.email_required";
    public const string EmailInvalid = "validation.email_invalid";
    public const string PasswordRequired = "validation.password_required";
    public const string PasswordTooShort = "validation.password_too_short";
    public const string UsernameRequired = "validation.username_required";
    public const string UsernameInvalid = "validation.username_invalid";
    public const string OtpRequired = "validation.otp_required";
    public const string PasswordSame = "validation.password_same";

    /// <summary>Tutte le chiavi di validazione: per il test di copertura i18n.</summary>
    public static IReadOnlyList<string> All() =>
    [
        EmailRequired, EmailInvalid, PasswordRequired, PasswordTooShort,
        UsernameRequired, UsernameInvalid, OtpRequired, PasswordSame,
    ];
}

/// <summary>
/// Validazioni locali del modulo auth:
/// email <c>X@X.X</c> (deliberatamente lasca: niente RFC completa),
/// password minimo <see cref="PasswordMinLength"/> caratteri — controllata
/// <b>prima</b> di qualunque rete; username 3-20 caratteri alfanumerici +
/// underscore.
/// </summary>
public static partial class AuthValidation
{
    /// <summary>
    /// Lunghezza minima della password per registrazione, recupero e cambio
    /// password.
    /// </summary>
    public const int PasswordMinLength = 8;

    /// <summary>
    /// Email sintatticamente accettabile: non vuota, <c>X@X.X</c> lascamente.
    /// </summary>
    public static ValidationResult ValidateEmail(string? email)
    {
        // Null is treated like empty. The checks run on the trimmed value, matching what
        // AuthService sends.
        var value = email?.Trim() ?? "";
        if (value.Length == 0) return ValidationResult.Invalid(AuthValidationCodes.EmailRequired);
        // Only the space character is rejected; tabs and other whitespace inside the address pass.
        if (value.Contains(' ')) return ValidationResult.Invalid(AuthValidationCodes.EmailInvalid);

        var at = value.IndexOf('@');
        // At least one character is required before the first '@'. Later '@' characters are not
        // checked.
        if (at <= 0) return ValidationResult.Invalid(AuthValidationCodes.EmailInvalid);

        var dot = value.IndexOf('.', at);
        if (dot < at + 2 || dot >= value.Length - 1)
            return ValidationResult.Invalid(AuthValidationCodes.EmailInvalid);

        return ValidationResult.Valid;
    }

    /// <summary>
    /// Password a registrazione: obbligatoria e di almeno
    /// <see cref="PasswordMinLength"/> caratteri — si controlla la lunghezza
    /// <b>prima</b> di qualunque chiamata di rete.
    /// </summary>
    public static ValidationResult ValidatePassword(string? password)
    {
        // Length counts UTF-16 characters and nothing is trimmed, so eight spaces pass.
        if (string.IsNullOrEmpty(password)) return ValidationResult.Invalid(AuthValidationCodes.PasswordRequired);
        if (password.Length < PasswordMinLength)
            return ValidationResult.Invalid(AuthValidationCodes.PasswordTooShort);
        return ValidationResult.Valid;
    }

    /// <summary>
    /// Presenza della password con la regola di login: solo obbligatorietà,
    /// nessuna lunghezza minima — un account storico potrebbe avere una
    /// password più corta di quella imposta a chi crea un account nuovo.
    /// </summary>
    public static ValidationResult ValidatePasswordPresent(string? password)
    {
        return string.IsNullOrEmpty(password)
            ? ValidationResult.Invalid(AuthValidationCodes.PasswordRequired)
            : ValidationResult.Valid;
    }

    /// <summary>
    /// Username: 3-20 caratteri, solo lettere ASCII, cifre e underscore.
    /// </summary>
    public static ValidationResult ValidateUsername(string? username)
    {
        // Trimming first means surrounding spaces do not fail the regex.
        var value = username?.Trim() ?? "";
        if (value.Length == 0) return ValidationResult.Invalid(AuthValidationCodes.UsernameRequired);

        if (!UsernameRegex().IsMatch(value))
            return ValidationResult.Invalid(AuthValidationCodes.UsernameInvalid);

        return ValidationResult.Valid;
    }

    /// <summary>
    /// Example: "ab" fails as too short, "a_b" passes, "a-b" fails.
    /// </summary>
    [GeneratedRegex(@"^[a-zA-Z0-9_]{3,20}$")]
    private static partial Regex UsernameRegex();
}
