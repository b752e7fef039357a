namespace MelraNo.Cloud.Auth;

/// <summary>
/// Sessione Supabase autenticata. I token restano confidenziali:
/// <see cref="ToString"/> non li espone.
/// </summary>
public sealed record AuthSession(
    string AccessToken,
    string RefreshToken,
    DateTimeOffset ExpiresAt,
    string UserId,
    string Email)
{
    /// <summary>Margine prima della scadenza entro cui rinnovare in anticipo.</summary>
    public static readonly TimeSpan RefreshSkew = TimeSpan.FromSeconds(60);

    /// <summary>
    /// Example: with ExpiresAt 12:00:00 and a 60-second skew, the session counts as expired from
    /// 11:59:00 inclusive. A zero skew means expired exactly at ExpiresAt.
    /// </summary>
    public bool IsExpired(DateTimeOffset now, TimeSpan skew) => now >= ExpiresAt - skew;

    /// <summary>
    /// Rinnovo in anticipo (margine <see cref="RefreshSkew"/>), per non
    /// arrivare al push col token scaduto.
    /// </summary>
    public bool NeedsRefresh(DateTimeOffset now) => IsExpired(now, RefreshSkew);

    /// <summary>
    /// True se il JWT di accesso indica il ruolo admin. Derivato dal token:
    /// niente campo extra che possa divergere. Il controllo lato client e'
    /// solo UI.
    /// </summary>
    public bool IsAdmin => AdminRole.IsAdminJwt(AccessToken);

    /// <summary>Replica il <c>ToString</c> del record senza esporre i token.</summary>
    public override string ToString() =>
        $"AuthSession {{ AccessToken = ***, RefreshToken = ***, ExpiresAt = {ExpiresAt}, UserId = {UserId}, Email = {Email}, IsAdmin = {IsAdmin} }}";
}
