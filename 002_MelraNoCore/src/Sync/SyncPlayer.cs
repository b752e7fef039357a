namespace MelraNo.Core.Sync;

/// <summary>Un giocatore di un contesto, coi suoi contatori per metrica.</summary>
public sealed record SyncPlayer(
    string PlatformCode, string NicknameRaw, string NicknameNorm, bool IsHero, string? Note,
    IReadOnlyDictionary<string, SyncCounter> Counters);
