#nullable enable

namespace MelraNo.Cloud.Auth;

/// <summary>
/// Outcome of a sign-in / sign-up / callback-exchange attempt.
/// Kept as a closed record hierarchy so callers can pattern-match without
/// a throw-based control flow.
/// </summary>
public abstract record AuthResult
{
    /// <summary>
    /// The private constructor means only the nested records declared here can derive from
    /// AuthResult, so a switch over these five cases covers every outcome; adding a case means
    /// adding a nested record here and revisiting each such match.
    /// </summary>
    private AuthResult()
    {
    }

    /// <summary>Identity authenticated and a session was issued.</summary>
    public sealed record Success(AuthSession Session) : AuthResult;

    /// <summary>Account created; email confirmation is required before login.</summary>
    public sealed record EmailConfirmationRequired(string Email) : AuthResult;

    /// <summary>Signup rejected because the email is already registered.</summary>
    public sealed record EmailAlreadyExists(string Email) : AuthResult;

    /// <summary>Flow accepted but completes outside the app (e.g. OAuth redirect).</summary>
    public sealed record Accepted(string Message) : AuthResult;

    /// <summary>
    /// Server / network error. <paramref name="Code"/> is the error code
    /// for non-UI classification;
    /// <paramref name="Message"/> is the user-displayable explanation.
    /// </summary>
    public sealed record Failure(string Code, string Message) : AuthResult;
}
