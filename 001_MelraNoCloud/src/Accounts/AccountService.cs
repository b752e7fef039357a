namespace MelraNo.Cloud.Accounts;

/// <summary>
/// Username API without UI assumptions: uses AuthService's renewable access token
/// and passes it to the client (JWT is never stored here). The Windows shell / future UI
/// decides when to show the modal "Accedi": here there is only the reservation mechanics.
/// </summary>
public sealed class AccountService
{
    private readonly IAccountClient _client;
    private readonly Auth.AuthService _auth;

    public AccountService(IAccountClient client, Auth.AuthService auth)
    {
        _client = client;
        _auth = auth;
    }

    /// <summary>Current access token + id from the renewable session, or null (no valid access).</summary>
    private async Task<(string? Token, string? UserId)> ResolveSessionAsync(CancellationToken ct)
    {
        var token = await _auth.GetValidAccessTokenAsync(ct).ConfigureAwait(false);
        // The user id is read after the token refresh, so it matches the session the token belongs
        // to.
        return (token, _auth.Current?.UserId);
    }

    public async Task<UsernameResult> GetUsernameAsync(CancellationToken ct = default)
    {
        var (token, userId) = await ResolveSessionAsync(ct);
        if (token is null || userId is null)
            return new UsernameResult.Failure("no_session", "Sessione non valida: accedi di nuovo.");
        return await _client.GetUsernameAsync(token, userId, ct);
    }

    public async Task<ClaimResult> ClaimUsernameAsync(string username,
        CancellationToken ct = default)
    {
        // Validation runs before resolving the session, so an invalid name costs no token refresh.
        var v = Auth.AuthValidation.ValidateUsername(username);
        if (!v.Ok)
            return new ClaimResult.Failure(v.ErrorCode, "Validazione non superata: " + v.ErrorCode);

        var (token, userId) = await ResolveSessionAsync(ct);
        if (token is null || userId is null)
            return new ClaimResult.Failure("no_session", "Sessione non valida: accedi di nuovo.");
        // Trim and lowercase make names differing only in case or spacing collide on the unique
        // index, e.g. " Ace " becomes "ace".
        var name = username.Trim().ToLowerInvariant();
        return await _client.SetUsernameAsync(token, userId, name, ct);
    }
}
