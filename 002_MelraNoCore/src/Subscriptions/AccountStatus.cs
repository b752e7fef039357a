namespace MelraNo.Core.Subscriptions;

/// <summary>Lo stato dell'account: solo un account attivo ha accesso.</summary>
public enum AccountStatus
{
    Active, Suspended, Closed
}
