namespace MelraNo.Core.Sync;

/// <summary>Un contatore sincronizzato: numeratore e denominatore.</summary>
public sealed record SyncCounter(long Num, long Den);
