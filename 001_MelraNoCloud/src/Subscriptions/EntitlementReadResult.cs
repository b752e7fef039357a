/*
 * Reports an entitlement read as Ok, carrying entitlement, state and an optional discount, or as
 * Failure.
 */
using MelraNo.Core.Subscriptions;

namespace MelraNo.Cloud.Subscriptions;

public abstract record EntitlementReadResult
{
    /// <summary>
    /// Private, so only the nested records can derive.
    /// </summary>
    private EntitlementReadResult()
    {
    }

    public sealed record Ok(
        Entitlement Entitlement,
        SubscriptionState State,
        PendingDiscount? PendingDiscount = null) : EntitlementReadResult;

    public sealed record Failure(string Code, string Message) : EntitlementReadResult;
}
