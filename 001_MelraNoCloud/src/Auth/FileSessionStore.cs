using System.Text.Json;

namespace MelraNo.Cloud.Auth;

/// <summary>
/// Keeps the signed-in session in one JSON file of the data folder, so a restart can refresh it.
/// An unreadable file reads as no session.
/// </summary>
public sealed class FileSessionStore : ISessionStore
{
    private readonly string _path;

    public FileSessionStore(string path) => _path = path;

    public async Task SaveAsync(AuthSession session, CancellationToken ct = default)
    {
        Directory.CreateDirectory(Path.GetDirectoryName(_path)!);
        await File.WriteAllTextAsync(_path, JsonSerializer.Serialize(session), ct).ConfigureAwait(false);
    }

    public async Task<AuthSession?> LoadAsync(CancellationToken ct = default)
    {
        if (!File.Exists(_path)) return null;
        try
        {
            return JsonSerializer.Deserialize<AuthSession>(await File.ReadAllTextAsync(_path, ct).ConfigureAwait(false));
        }
        catch (JsonException) { return null; }
    }

    public Task ClearAsync(CancellationToken ct = default)
    {
        File.Delete(_path);
        return Task.CompletedTask;
    }
}
