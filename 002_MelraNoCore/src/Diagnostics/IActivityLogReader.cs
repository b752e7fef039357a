namespace MelraNo.Core.Diagnostics;

/// <summary>Lettura del registro attività: le righe tenute e quelle nuove man mano che arrivano.</summary>
public interface IActivityLogReader
{
    /// <summary>Livello minimo mostrato.</summary>
    LogLevel MinLevel { get; set; }

    IReadOnlyList<LogEntry> Snapshot();

    event Action<LogEntry>? Entry;

    void Clear();
}
