namespace MelraNo.Core.Updates;

/// <summary>
/// Decide se la versione in esecuzione prosegue: una versione dichiarata più nuova blocca; il silenzio
/// del registro si regge sulla memoria dell'ultima risposta finché è più giovane di <see cref="SilenceGrace"/>.
/// </summary>
public static class ClientVersionPolicy
{
    public static readonly TimeSpan SilenceGrace = TimeSpan.FromDays(14);

    public static ClientVersionDecision Decide(ClientVersion current, ClientVersionAnswer answer, ClientVersionMemory? memory, DateTimeOffset now)
    {
        if (answer is ClientVersionAnswer.Declared declared)
            return new(IsOlder(current, declared.Latest) ? ClientVersionVerdict.Blocked : ClientVersionVerdict.Current, declared.Latest);
        if (memory is null) return new(ClientVersionVerdict.Unverifiable, null);
        if (memory.Latest is { } known && IsOlder(current, known)) return new(ClientVersionVerdict.Blocked, known);
        return new(now - memory.KnownAt > SilenceGrace ? ClientVersionVerdict.Degraded : ClientVersionVerdict.Current, memory.Latest);
    }

    /// <summary>A declared version is remembered with its time; silence keeps the memory as it was.</summary>
    public static ClientVersionMemory? Remember(ClientVersionAnswer answer, ClientVersionMemory? memory, DateTimeOffset now) =>
        answer is ClientVersionAnswer.Declared declared ? new ClientVersionMemory(declared.Latest, now) : memory;

    private static bool IsOlder(ClientVersion a, ClientVersion b) =>
        (a.Major, a.Minor, a.Patch).CompareTo((b.Major, b.Minor, b.Patch)) < 0;
}
