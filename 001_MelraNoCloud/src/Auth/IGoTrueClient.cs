/*
 * Declares the GoTrue account calls the cloud layer relies on. Sign-up, sign-in, refresh and the
 * OTP verifies return AuthResult, while recovery, resend and the e-mail or password updates return
 * CloudResult, and sign-out returns only a bool.
 */
namespace MelraNo.Cloud.Auth;

/// <summary>The GoTrue ("Supabase Auth") account operations: sign-up, sign-in, refresh, recovery and e-mail/password changes.</summary>
public interface IGoTrueClient
{
    Task<AuthResult> SignUpAsync(
        string email, string password, string? attributionCode = null, string? termsVersion = null, CancellationToken ct = default);

    Task<AuthResult> SignInWithPasswordAsync(string email, string password, CancellationToken ct = default);

    /// <summary>
    /// Takes the refresh token, not an access token, so a session can be renewed after its access
    /// token has expired.
    /// </summary>
    Task<AuthResult> RefreshTokenAsync(string refreshToken, CancellationToken ct = default);

    Task<bool> SignOutAsync(string accessToken, CancellationToken ct = default);

    Task<CloudResult> RecoverAsync(string email, CancellationToken ct = default);

    Task<AuthResult> VerifyRecoveryOtpAsync(string email, string token, CancellationToken ct = default);

    Task<AuthResult> VerifySignupOtpAsync(string email, string token, CancellationToken ct = default);

    Task<CloudResult> ResendSignupOtpAsync(string email, CancellationToken ct = default);

    /// <summary>
    /// Password and e-mail changes need the signed-in account's access token; recovery and the OTP
    /// calls work from the e-mail address alone.
    /// </summary>
    Task<CloudResult> UpdatePasswordAsync(string accessToken, string newPassword, CancellationToken ct = default);

    Task<CloudResult> UpdateEmailAsync(string accessToken, string newEmail, CancellationToken ct = default);

    Task<AuthResult> VerifyEmailChangeOtpAsync(string email, string token, CancellationToken ct = default);
}
