using MelraNo.Core.Hands;

namespace MelraNo.Data;

/// A caller-supplied bankroll, kept in minor units (cents). Nothing is persisted.
public sealed record BankrollAdviceInput(
    long BankrollCents,
    HeroPct Hero,
    IReadOnlyList<StakeRow> Stakes,
    IReadOnlyDictionary<string, HeroPct> HeroByNl,
    Brm Brm,
    int MinHands = 500,
    Currency Currency = Currency.Unknown);
