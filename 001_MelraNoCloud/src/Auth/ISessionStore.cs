/*
 * Declares how the signed-in session is saved, loaded and cleared. LoadAsync may return null, so
 * callers must handle having no session.
 */
namespace MelraNo.Cloud.Auth;

/// <summary>Persists the signed-in <see cref="AuthSession"/>.</summary>
public interface ISessionStore
{
    Task SaveAsync(AuthSession session, CancellationToken ct = default);

    Task<AuthSession?> LoadAsync(CancellationToken ct = default);

    Task ClearAsync(CancellationToken ct = default);
}
