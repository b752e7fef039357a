namespace MelraNo.Core.Subscriptions;

/// <summary>Un pacchetto di crediti in vendita.</summary>
public sealed record CreditPack(string Code, string DisplayName, long Credits, int PriceCents, int SortOrder, string? Accent);
