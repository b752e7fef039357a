using MelraNo.Core.Parsing;

namespace MelraNo.Data;

/// <summary>
/// Raises when a file somewhere under a watched folder changes on disk. The
/// real implementation wraps <see cref="FileSystemWatcher"/>; tests can
/// substitute a fake that fires <see cref="Changed"/> directly.
/// </summary>
public partial interface IFileChangeSource
{
    /// <summary>Raised with the full path of a file created, modified, or renamed under a watched folder.</summary>
    event Action<string> Changed;

    /// <summary>Begins watching.</summary>
    void Start();
}

/// <summary>
/// An <see cref="IFileChangeSource"/> backed by one real
/// <see cref="FileSystemWatcher"/> per watched folder and extension.
/// </summary>
public sealed class FileSystemWatcherSource : IFileChangeSource, IDisposable
{
    private readonly IReadOnlyList<HhWatchTarget> _targets;
    private readonly Action<Action> _post;
    private readonly List<FileSystemWatcher> _watchers = new();
    private bool _started;
    private bool _disposed;

    /// <inheritdoc />
    public event Action<string>? Changed;

    /// <summary>
    /// Watches each <see cref="HhWatchTarget"/>'s directory (if it exists when
    /// started) for each of that target's own extensions only.
    /// <paramref name="post"/> marshals handlers; it defaults to just running
    /// them inline (the watcher already fires on a thread-pool thread).
    /// </summary>
    public FileSystemWatcherSource(IReadOnlyList<HhWatchTarget> targets, Action<Action>? post = null)
    {
        _targets = targets;
        _post = post ?? (action => action());
    }

    /// <inheritdoc />
    public void Start()
    {
        // Starting a second time is ignored, so no duplicate watchers are made and events are not
        // raised twice.
        if (_started) return;
        _started = true;
        foreach (var target in _targets)
        {
            // A folder missing at Start is never watched later; Start must be called again on a
            // new instance to pick it up.
            if (!Directory.Exists(target.Path)) continue;
            foreach (var extension in target.Extensions)
            {
                // One watcher per extension, since a FileSystemWatcher filter takes a single
                // pattern; the same file may still raise several events for one save.
                var watcher = new FileSystemWatcher(target.Path, "*" + extension)
                {
                    NotifyFilter = NotifyFilters.LastWrite | NotifyFilters.FileName | NotifyFilters.Size,
                    IncludeSubdirectories = true,
                };
                watcher.Created += OnChanged;
                watcher.Changed += OnChanged;
                // For a rename, FullPath is the new name, so a file renamed onto a watched
                // extension is reported under that name.
                watcher.Renamed += OnRenamed;
                watcher.EnableRaisingEvents = true;
                _watchers.Add(watcher);
            }
        }
    }

    private void OnChanged(object sender, FileSystemEventArgs e) => Raise(e.FullPath);

    private void OnRenamed(object sender, RenamedEventArgs e) => Raise(e.FullPath);

    /// <summary>
    /// Changed is read when the posted action runs, not when the event is raised, so a handler
    /// added in between still sees it.
    /// </summary>
    private void Raise(string fullPath) => _post(() => Changed?.Invoke(fullPath));

    /// <inheritdoc />
    public void Dispose()
    {
        if (_disposed) return;
        _disposed = true;
        foreach (var watcher in _watchers)
        {
            // Raising is switched off before the handlers are unhooked and the watcher is
            // disposed, so no event reaches a handler mid-dispose.
            watcher.EnableRaisingEvents = false;
            watcher.Created -= OnChanged;
            watcher.Changed -= OnChanged;
            watcher.Renamed -= OnRenamed;
            watcher.Dispose();
        }
        _watchers.Clear();
    }
}
