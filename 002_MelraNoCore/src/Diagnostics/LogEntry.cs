namespace MelraNo.Core.Diagnostics;

/// <summary>Una riga del registro attività.</summary>
public sealed record LogEntry(DateTimeOffset Timestamp, LogLevel Level, string Message);
