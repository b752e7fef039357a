namespace MelraNo.Core.Notifications;

using MelraNo.Core.Subscriptions;

/// <summary>
/// The immutable part of a purchase, signed into its invoice. Built from the
/// same saved offer the receipt shows and the confirmed grant carries — never from a live price.
/// </summary>
public sealed record PurchaseSummary(
    string Kind,
    long AmountCents,
    string Currency,
    string AppTierName,
    string AiTierName,
    string BillingPeriod,
    long? RecurringCents,
    DateTimeOffset? NextRenewalUtc,
    long? AiCredits,
    long? CreditsNow,
    string ConsentVersion,
    DateTimeOffset OccurredAt,
    string? AppTierCode = null,
    string? AiTierCode = null,
    // Shaded pricing: the saved amount is what a card holds at a rate we no
    // longer offer, and the mail must say so rather than name the offer it was bought in.
    bool Discounted = false)
{
    /// <summary>
    /// The AI tier name in the reader's language. Summaries signed before the
    /// code existed keep their English text — none is re-read, and an invoice is what was signed.
    /// </summary>
    public string AiTierNameIn(bool italian) => PlanNames.For(AiTierCode, AiTierName, italian);
}
