namespace MelraNo.Cloud.Subscriptions;

/// <summary>
/// Discriminated result of a billing summary request. The error is surfaced as part of the
/// return value, so the caller switches on the result rather than on a separately stored error.
/// </summary>
public abstract record BillingSummaryResult
{
    /// <summary>
    /// The private constructor is reachable only from the nested records, so Ok, Refused and
    /// Failure are the only possible cases. A switch over these three therefore covers every result
    /// a caller can receive.
    /// </summary>
    private BillingSummaryResult() { }

    /// <summary>Server returned the current usage / spending cap.</summary>
    public sealed record Ok(BillingSummary Summary) : BillingSummaryResult;

    /// <summary>
    /// Refusal reported by the server. `Code` is safe to switch on.
    /// </summary>
    public sealed record Refused(string Code, string Reason) : BillingSummaryResult;

    /// <summary>
    /// Transport-level failure. Distinct from `Refused` so the caller can tell an unreachable
    /// service apart from a refusal.
    /// </summary>
    public sealed record Failure(string Code, string Message) : BillingSummaryResult;
}
