using MelraNo.Cloud.Auth;

namespace MelraNo.Cloud.Accounts;

/// <summary>The outcome of the permanent-deletion flow.</summary>
public abstract record AccountDeletionResult
{
    /// <summary>
    /// The server recorded the request: the account enters the grace period and
    /// the purge goes out of reach. The caller must close the session at once.
    /// </summary>
    public sealed record Accepted(DateTimeOffset RequestedAt, DateTimeOffset PurgeAfter)
        : AccountDeletionResult;

    /// <summary>
    /// The server audit trail would be lost by the request: a paid analysis already
    /// consumed has been dispatched but is not paid by the provider yet. Deleting now
    /// would erase the dispatch and with it the legal base of the operator's claim for
    /// covering the expense.
    /// </summary>
    public sealed record IdentityProofRequired : AccountDeletionResult;

    public sealed record Failure(string Code, string Message) : AccountDeletionResult;
}

/// <summary>
/// Deletion of your own account as a user-initiated REQUEST: the actual deletion runs
/// server-side after the grace period; re-entering the password takes precedence over
/// a notification channel to be verified.
/// </summary>
public sealed class AccountDeletionService
{
    private readonly AuthService _auth;
    private readonly IAccountDeletionClient _api;
    private readonly AccountClosureNotice _closure;

    public AccountDeletionService(AuthService auth, IAccountDeletionClient api, AccountClosureNotice closure)
    {
        _auth = auth;
        _api = api;
        _closure = closure;
    }

    public async Task<AccountDeletionResult> DeleteAsync(string password, CancellationToken ct = default)
    {
        // An empty password is rejected before any network call; no reauthentication is attempted.
        if (string.IsNullOrEmpty(password))
            return new AccountDeletionResult.Failure("password_required",
                "Serve la password per confermare.");

        var reauth = await _auth.ReauthenticateAsync(password, ct).ConfigureAwait(false);
        if (reauth is AuthResult.Success ok)
        {
            // The fresh token from reauthentication is used rather than the stored session's, so
            // the request carries a just-proven login.
            var result = await _api.RequestDeletionAsync(ok.Session.AccessToken, ct).ConfigureAwait(false);
            if (result is AccountDeletionResult.Accepted accepted)
            {
                // The notice is set BEFORE the session closes: it must outlive the UI
                // that is torn down.
                _closure.Set(accepted.PurgeAfter, _auth.Current?.Email);
                // Logout happens only on Accepted; IdentityProofRequired or Failure return with
                // the user still signed in.
                await _auth.LogoutAsync(ct).ConfigureAwait(false);
            }
            return result;
        }

        // Password not confirmed, or session lost despite it: stay signed in.
        if (reauth is AuthResult.Failure f && IsNetwork(f.Code))
            return new AccountDeletionResult.Failure(f.Code, f.Message);
        // Any non-network reauth failure, including a Success of another shape, is reported as a
        // wrong password.
        return new AccountDeletionResult.Failure("wrong_password", "Password non corretta.");
    }

    /// <summary>
    /// These codes mean the password could not be checked, so their own message is passed through
    /// instead of blaming the password.
    /// </summary>
    private static bool IsNetwork(string code) =>
        code is "network" or "timeout" or "no_session";
}
