namespace MelraNo.Core.Subscriptions;

/// <summary>
/// Controllo locale dei crediti prima di chiamare l'IA. Decide il server; qui si ferma solo il caso
/// certo: un saldo noto e aggiornato che non copre il costo, fuori da prova e piani illimitati.
/// </summary>
public static class CreditPrecheck
{
    public static CreditPrecheckResult Evaluate(CreditBalance? balance, long required, DateTime nowUtc, bool trial, bool unlimited)
    {
        if (unlimited || trial || balance is null) return CreditPrecheckResult.Proceed;
        // A period that has ended has recharged the plan's credits: the balance read is stale.
        if (balance.Plafond > 0 && balance.PeriodEndUtc is { } end && end <= nowUtc) return CreditPrecheckResult.Proceed;
        return balance.Total >= required ? CreditPrecheckResult.Proceed : CreditPrecheckResult.ShowUpsell;
    }
}
