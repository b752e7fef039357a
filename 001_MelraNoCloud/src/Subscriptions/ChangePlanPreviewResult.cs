namespace MelraNo.Cloud.Subscriptions;

/// <summary>Outcome of a plan-change quote: what the change would cost and when it applies, nothing consumed.</summary>
public abstract record ChangePlanPreviewResult
{
    private ChangePlanPreviewResult() { }

    public sealed record Ok(
        string Mode,
        string Tier,
        string? QuoteId,
        long? AmountDueCents,
        long? TaxCents,
        string? Currency,
        int? RecurringCents,
        string Period,
        long? CreditsNow,
        DateTime? EffectiveAtUtc,
        DateTime? ExpiresAtUtc,
        string? ConsentText,
        int? RenewalTotalCents) : ChangePlanPreviewResult;

    public sealed record Refused(string Code, string Reason) : ChangePlanPreviewResult;

    public sealed record Failure(string Code, string Message) : ChangePlanPreviewResult;
}
