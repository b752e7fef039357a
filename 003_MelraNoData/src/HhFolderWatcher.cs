using MelraNo.Core.Parsing;

namespace MelraNo.Data;

/// <summary>
/// Watches the configured HH folders (<see cref="FileSystemWatcherSource"/>) and imports each file
/// once it has been quiet for <c>settle</c>: the poker clients append to files they keep open, so
/// one save raises several events. Hands held for a missing nickname are handed to
/// <see cref="AccountNicknameService.NoteAwaiting"/>. <see cref="Configured"/> and
/// <see cref="Watched"/> are the folder counts the host shows.
/// </summary>
public sealed class HhFolderWatcher(AppConfig config, HandParserRegistry registry, HandImporter importer,
    AccountNicknameService nicknames, Func<string, string> readFile, TimeSpan? settle = null) : IDisposable
{
    private readonly TimeSpan _settle = settle ?? TimeSpan.FromSeconds(1);
    private readonly Dictionary<string, Timer> _pending = new(StringComparer.OrdinalIgnoreCase);
    private IFileChangeSource? _source;
    private IReadOnlyList<HhFolder> _folders = [];

    public int Configured { get; private set; }

    public int Watched { get; private set; }

    /// <summary>Raised when the watched folders change.</summary>
    public event Action? Changed;

    /// <summary>Raised after a watched file is imported, with its text and result.</summary>
    public event Action<string, ImportResult>? Imported;

    /// <summary>Watches the folders configured now, dropping the previous watchers.</summary>
    public void Reload()
    {
        _source?.Dispose();
        _folders = config.GetHhFolders();
        var targets = HhWatchTarget.For(_folders, registry);
        Configured = targets.Count;
        Watched = targets.Count(t => Directory.Exists(t.Path));
        _source = new FileSystemWatcherSource(targets);
        _source.Changed += OnChanged;
        _source.Start();
        Changed?.Invoke();
    }

    private void OnChanged(string path) => Schedule(path, 0);

    private void Schedule(string path, int attempt)
    {
        lock (_pending)
        {
            if (_pending.TryGetValue(path, out var timer)) timer.Change(_settle, Timeout.InfiniteTimeSpan);
            else _pending[path] = new Timer(_ => Import(path, attempt), null, _settle, Timeout.InfiniteTimeSpan);
        }
    }

    private void Import(string path, int attempt)
    {
        lock (_pending)
        {
            if (_pending.Remove(path, out var timer)) timer.Dispose();
        }
        string text;
        try { text = readFile(path); }
        catch (IOException) when (File.Exists(path))
        {
            // still being written: try again once quiet, a few times
            if (attempt < 5) Schedule(path, attempt + 1);
            return;
        }
        catch (Exception e) when (e is IOException or UnauthorizedAccessException) { return; }
        ImportResult result;
        try { result = importer.ImportFile(text, Path.GetFileName(path), HhFolder.PlatformCodeFor(_folders, path)); }
        catch (Exception e) { result = new ImportResult(0, 0, 0, 0, e.Message); } // a timer thread must not throw
        if (result.HandsAwaitingNickname > 0 && result.AwaitingNicknamePlatform is { } platform)
            nicknames.NoteAwaiting(path, platform);
        Imported?.Invoke(text, result);
    }

    public void Dispose()
    {
        _source?.Dispose();
        lock (_pending)
        {
            foreach (var timer in _pending.Values) timer.Dispose();
            _pending.Clear();
        }
    }
}
