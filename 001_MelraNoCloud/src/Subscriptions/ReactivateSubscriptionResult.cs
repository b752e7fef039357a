namespace MelraNo.Cloud.Subscriptions;

/// <summary>Outcome of undoing a cancellation: the subscription renews again at <c>RenewsAtUtc</c>.</summary>
public abstract record ReactivateSubscriptionResult
{
    private ReactivateSubscriptionResult() { }

    public sealed record Ok(DateTime? RenewsAtUtc) : ReactivateSubscriptionResult;

    public sealed record Refused(string Code, string Reason) : ReactivateSubscriptionResult;

    public sealed record Failure(string Code, string Message) : ReactivateSubscriptionResult;
}
