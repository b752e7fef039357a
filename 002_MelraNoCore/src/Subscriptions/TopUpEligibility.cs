namespace MelraNo.Core.Subscriptions;

/// <summary>Se l'account può comprare un pacchetto di crediti, e perché no.</summary>
public enum TopUpEligibility
{
    Unknown, Trial, NoAiAddOn, Canceled, PastDue, Expired, Unlimited, Allowed
}
