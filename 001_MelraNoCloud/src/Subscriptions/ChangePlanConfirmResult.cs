namespace MelraNo.Cloud.Subscriptions;

/// <summary>
/// Outcome of a subscription plan-change call. Distinguished from
/// <see cref="ResyncResult"/> because the actions have different
/// post-conditions.
/// </summary>
public abstract record ChangePlanConfirmResult
{
    /// <summary>
    /// Private so that Ok, Refused and Failure remain the only possible plan-change outcomes and
    /// pattern matches stay exhaustive.
    /// </summary>
    private ChangePlanConfirmResult() { }

    /// <summary>
    /// Success. <c>Outcome</c> names what the server did; a hosted invoice
    /// URL and decline code may accompany it.
    /// </summary>
    public sealed record Ok(
        string Outcome,
        string? Tier,
        long AmountCents,
        string? Currency,
        string? HostedInvoiceUrl,
        string? DeclineCode) : ChangePlanConfirmResult;

    /// <summary>The server refused the action; the reason is carried verbatim.</summary>
    public sealed record Refused(string Code, string Reason) : ChangePlanConfirmResult;

    /// <summary>Network/server failure.</summary>
    public sealed record Failure(string Code, string Message) : ChangePlanConfirmResult;
}
