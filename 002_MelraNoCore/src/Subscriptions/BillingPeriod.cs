/*
 * The two billing periods a LineSubscription can carry as its optional Period.
 */
namespace MelraNo.Core.Subscriptions;

public enum BillingPeriod
{
    Monthly, Annual
}
