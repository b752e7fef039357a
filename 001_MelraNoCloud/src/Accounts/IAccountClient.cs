using System.Threading;
using System.Threading.Tasks;

namespace MelraNo.Cloud.Accounts;

/// <summary>
/// Spina lato client per lo username dell'account.
/// </summary>
public interface IAccountClient
{
    /// <summary>
    /// Callers should expect an Ok with a null username for an account that has not yet chosen one,
    /// rather than a failure.
    /// </summary>
    Task<UsernameResult> GetUsernameAsync(string accessToken, string userId,
        CancellationToken ct = default);

    /// <param name="accessToken">Sessione dell'utente.</param>
    /// <param name="userId">Identificativo dell'utente.</param>
    Task<ClaimResult> SetUsernameAsync(string accessToken, string userId, string username,
        CancellationToken ct = default);
}
