namespace MelraNo.Core.Sync;

/// <summary>I giocatori di un contesto cloud.</summary>
public sealed record SyncContextSnapshot(ContextKey Key, IReadOnlyList<SyncPlayer> Players);
