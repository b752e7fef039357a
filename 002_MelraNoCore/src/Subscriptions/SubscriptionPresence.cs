namespace MelraNo.Core.Subscriptions;

/// <summary>
/// Se un abbonamento pagato esiste ancora: attivo o in ritardo di pagamento, oppure disdetto ma
/// pagato fino a una data non ancora passata. La prova non è un abbonamento.
/// </summary>
public static class SubscriptionPresence
{
    public static bool Exists(LineSubscription? line, DateTime nowUtc) => line?.Status switch
    {
        SubscriptionStatus.Active or SubscriptionStatus.PastDue => true,
        SubscriptionStatus.Canceled => line.ExpiresAtUtc is { } end && nowUtc < end,
        _ => false,
    };
}
