namespace MelraNo.Core.Subscriptions;

/// <summary>Lo stato di una linea di abbonamento.</summary>
public enum SubscriptionStatus
{
    Trial, Active, PastDue, Canceled
}
