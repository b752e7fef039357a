using MelraNo.Core.Parsing;

namespace MelraNo.Data;

/// <summary>
/// Watches the configured HH folders (<see cref="FileSystemWatcherSource"/>) and imports each file
/// once it has been quiet for <see cref="Settle"/>: the poker clients append to files they keep open, so
/// one save raises several events. A file is imported only while the tracker is open
/// (<c>trackerOpen</c>, asked before each import). Hands held for a missing nickname are handed to
/// <see cref="AccountNicknameService.NoteAwaiting"/>. <see cref="Configured"/> and
/// <see cref="Watched"/> are the folder counts the host shows.
/// </summary>
public sealed class HhFolderWatcher : IDisposable
{
    private static readonly TimeSpan Settle = TimeSpan.FromSeconds(1);
    private readonly AppConfig _config;
    private readonly HandParserRegistry _registry;
    private readonly HandImporter _importer;
    private readonly AccountNicknameService _nicknames;
    private readonly Func<string, string> _readFile;
    private readonly Func<Task<bool>> _trackerOpen;
    private readonly Dictionary<string, Timer> _pending = new(StringComparer.OrdinalIgnoreCase);
    private FileSystemWatcherSource? _source;
    private IReadOnlyList<HhFolder> _folders = [];

    public HhFolderWatcher(AppConfig config, HandParserRegistry registry, HandImporter importer,
        AccountNicknameService nicknames, Func<string, string> readFile, Func<Task<bool>> trackerOpen)
    {
        _config = config;
        _registry = registry;
        _importer = importer;
        _nicknames = nicknames;
        _readFile = readFile;
        _trackerOpen = trackerOpen;
    }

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
        _folders = _config.GetHhFolders();
        var targets = HhWatchTarget.For(_folders, _registry);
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
            if (_pending.TryGetValue(path, out var timer)) timer.Change(Settle, Timeout.InfiniteTimeSpan);
            else _pending[path] = new Timer(_ => _ = ImportAsync(path, attempt), null, Settle, Timeout.InfiniteTimeSpan);
        }
    }

    private async Task ImportAsync(string path, int attempt)
    {
        lock (_pending)
        {
            if (_pending.Remove(path, out var timer)) timer.Dispose();
        }
        if (!await _trackerOpen()) return;
        string text;
        try { text = _readFile(path); }
        catch (IOException) when (File.Exists(path))
        {
            // still being written: try again once quiet, a few times
            if (attempt < 5) Schedule(path, attempt + 1);
            return;
        }
        catch (Exception e) when (e is IOException or UnauthorizedAccessException) { return; }
        ImportResult result;
        try { result = _importer.ImportFile(text, Path.GetFileName(path), HhFolder.PlatformCodeFor(_folders, path)); }
        catch (Exception e) { result = new ImportResult(0, 0, 0, 0, e.Message); } // a timer thread must not throw
        if (result.HandsAwaitingNickname > 0 && result.AwaitingNicknamePlatform is { } platform)
            _nicknames.NoteAwaiting(path, platform);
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
