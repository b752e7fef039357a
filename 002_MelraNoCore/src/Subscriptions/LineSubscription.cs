namespace MelraNo.Core.Subscriptions;

/// <summary>L'abbonamento di una linea: il piano, lo stato, il periodo e fin quando è pagato.</summary>
public sealed record LineSubscription(string TierCode, SubscriptionStatus Status, BillingPeriod? Period, DateTime? ExpiresAtUtc, DateTime? StartedAtUtc = null);
