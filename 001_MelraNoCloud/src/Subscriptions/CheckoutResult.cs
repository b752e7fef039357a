namespace MelraNo.Cloud.Subscriptions;

/// <summary>Outcome of a checkout request.</summary>
public abstract record CheckoutResult
{
    /// <summary>
    /// The private constructor means only the nested records can derive, so Ok, Refused and Failure
    /// are the whole set and a switch over them covers every outcome.
    /// </summary>
    private CheckoutResult() { }

    /// <summary>Checkout succeeded; the URL opens the billing-system-hosted checkout.</summary>
    public sealed record Ok(string Url) : CheckoutResult;

    /// <summary>The cloud refused the checkout for a stable, billing-relevant reason
    /// (policy violation, validation error, unauthorized account).</summary>
    public sealed record Refused(string Code, string Reason) : CheckoutResult;

    /// <summary>Checkout request failed for an unexpected/transport reason.</summary>
    public sealed record Failure(string Code, string Message) : CheckoutResult;
}
