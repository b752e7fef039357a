namespace MelraNo.Core.Subscriptions;

/// <summary>Il colore dell'indicatore dei crediti.</summary>
public enum CreditGaugeTone
{
    None, Ok, Caution, Critical
}
