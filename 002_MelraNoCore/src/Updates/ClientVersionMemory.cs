namespace MelraNo.Core.Updates;

/// <summary>L'ultima versione del client che il registro ha dichiarato, e quando.</summary>
public sealed record ClientVersionMemory(ClientVersion? Latest, DateTimeOffset KnownAt);
