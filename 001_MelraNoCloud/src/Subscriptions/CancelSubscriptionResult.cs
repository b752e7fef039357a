namespace MelraNo.Cloud.Subscriptions;

/// <summary>Outcome of a cancellation: <c>Mode</c> "immediate" closes a past-due subscription now, otherwise it ends at <c>EndsAtUtc</c>.</summary>
public abstract record CancelSubscriptionResult
{
    private CancelSubscriptionResult() { }

    public sealed record Ok(string Mode, DateTime? EndsAtUtc) : CancelSubscriptionResult;

    public sealed record Refused(string Code, string Reason) : CancelSubscriptionResult;

    public sealed record Failure(string Code, string Message) : CancelSubscriptionResult;
}
