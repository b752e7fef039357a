/*
 * Keeps a bounded in-memory log. Each level method stamps the message with the injected clock,
 * queues it under a lock on the queue and raises Entry afterwards, while readers get array copies
 * taken under the same lock.
 */
namespace MelraNo.Core.Diagnostics;

/// <summary>Registro attività in memoria: tiene le ultime <see cref="Capacity"/> righe e le annuncia.</summary>
public sealed class ActivityLog : IActivityLog, IActivityLogReader
{
    public const int Capacity = 2000;

    private readonly Queue<LogEntry> _entries = new();
    private readonly TimeProvider _time;

    public ActivityLog(TimeProvider? time = null) => _time = time ?? TimeProvider.System;

    public LogLevel MinLevel { get; set; } = LogLevel.Info;

    public event Action<LogEntry>? Entry;

    public void Info(string message) => Add(LogLevel.Info, message);
    public void Ok(string message) => Add(LogLevel.Ok, message);
    public void Warn(string message) => Add(LogLevel.Warn, message);
    public void Error(string message) => Add(LogLevel.Error, message);

    public IReadOnlyList<LogEntry> Snapshot()
    {
        lock (_entries) return _entries.ToArray();
    }

    public void Clear()
    {
        lock (_entries) _entries.Clear();
    }

    private void Add(LogLevel level, string message)
    {
        var entry = new LogEntry(_time.GetUtcNow(), level, message);
        lock (_entries)
        {
            _entries.Enqueue(entry);
            // Only one entry is added per lock, so one dequeue keeps the count at Capacity: the
            // 2001st entry evicts the oldest.
            if (_entries.Count > Capacity) _entries.Dequeue();
        }
        // Raised outside the lock, so a handler can call Snapshot or Clear without blocking on it.
        Entry?.Invoke(entry);
    }
}
