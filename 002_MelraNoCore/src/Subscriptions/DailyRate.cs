namespace MelraNo.Core.Subscriptions;

/// <summary>Le analisi al giorno di un budget mensile, e se il conto è esatto.</summary>
public sealed record DailyRate(long Analyses, bool Exact);
