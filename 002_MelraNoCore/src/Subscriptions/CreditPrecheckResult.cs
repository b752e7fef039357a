namespace MelraNo.Core.Subscriptions;

/// <summary>Esito del controllo dei crediti prima di un'analisi: si parte, o si propone l'acquisto.</summary>
public enum CreditPrecheckResult
{
    Proceed, ShowUpsell
}
