namespace MelraNo.Core.Sync;

/// <summary>Un movimento del bankroll come viaggia col cloud; i tempi sono testi ISO.</summary>
public sealed record BankrollMovementRow(
    string Id, string PlatformCode, string MovementType, long AmountCents, string Currency, string OccurredAt,
    string? Note, string CreatedAt, string UpdatedAt, string? DeletedAt);
