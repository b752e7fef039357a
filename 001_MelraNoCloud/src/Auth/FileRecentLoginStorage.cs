namespace MelraNo.Cloud.Auth;

/// <summary>The recent-login payload as one file of the data folder; no file reads as no payload.</summary>
public sealed class FileRecentLoginStorage : IRecentLoginStorage
{
    private readonly string _path;

    public FileRecentLoginStorage(string path) => _path = path;

    public string? Load() => File.Exists(_path) ? File.ReadAllText(_path) : null;

    public void Save(string payload)
    {
        Directory.CreateDirectory(Path.GetDirectoryName(_path)!);
        File.WriteAllText(_path, payload);
    }
}
