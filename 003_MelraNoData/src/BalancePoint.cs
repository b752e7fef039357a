namespace MelraNo.Data;

/// <summary>Одна точка кривой bankroll (gross-nominal, без дисконта): BankrollCents — движения + покер нарастающим итогом, PokerCents — только покерный результат нарастающим итогом.</summary>
public sealed record BalancePoint(string DateIso, long BankrollCents, long PokerCents);
