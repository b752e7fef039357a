namespace MelraNo.Core.Sync;

/// <summary>Un saldo fotografato del bankroll come viaggia col cloud; i tempi sono testi ISO.</summary>
public sealed record BankrollSnapshotRow(
    string Id, string PlatformCode, long BalanceCents, string SnapshotAt,
    string? Note, string CreatedAt, string UpdatedAt, string? DeletedAt);
