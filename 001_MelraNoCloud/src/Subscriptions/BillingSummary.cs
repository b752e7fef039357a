namespace MelraNo.Cloud.Subscriptions;

/// <summary>
/// Riepilogo di fatturazione in sola lettura: stato dell'abbonamento, cambio piano in
/// coda, carta, fattura aperta e anagrafica di fatturazione (<paramref name="Profile"/>).
/// <paramref name="Card"/>, <paramref name="OpenInvoice"/>, <paramref name="Profile"/> e
/// <paramref name="PendingChange"/> possono mancare.
/// </summary>
public sealed record BillingSummary(
    bool HasSubscription,
    string? Status,
    bool Canceling,
    DateTime? CancelAtUtc,
    DateTime? PeriodEndUtc,
    PendingPlanChange? PendingChange,
    PaymentCard? Card,
    OpenInvoice? OpenInvoice,
    BillingProfile? Profile = null)
{
    /// <summary>Nessun abbonamento.</summary>
    public static readonly BillingSummary None = new(
        HasSubscription: false,
        Status: null,
        Canceling: false,
        CancelAtUtc: null,
        PeriodEndUtc: null,
        PendingChange: null,
        Card: null,
        OpenInvoice: null,
        Profile: null);
}
