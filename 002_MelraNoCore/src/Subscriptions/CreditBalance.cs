namespace MelraNo.Core.Subscriptions;

/// <summary>
/// Il saldo dei crediti IA: totale, quota del piano (plafond) e crediti comprati (topup), fine del
/// periodo e quanto il piano ha concesso nel periodo. <paramref name="Session"/> non arriva mai dal server oggi.
/// </summary>
public sealed record CreditBalance(
    long Total, long Plafond, long Topup, DateTime? PeriodEndUtc, long? PlafondGranted, string? Session = null)
{
    /// <summary>Ci sono crediti comprati a parte.</summary>
    public bool HasPurchased => Topup > 0;
}
