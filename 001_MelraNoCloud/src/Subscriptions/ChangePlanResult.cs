namespace MelraNo.Cloud.Subscriptions;

/// <summary>Outcome of a direct plan change or of cancelling a pending one.</summary>
public abstract record ChangePlanResult
{
    private ChangePlanResult() { }

    /// <summary><c>Mode</c> is how the change applies ("immediate", "scheduled", or "canceled" for a withdrawn change).</summary>
    public sealed record Ok(string Mode, string Tier, DateTime? EffectiveAtUtc = null, int? RenewalTotalCents = null) : ChangePlanResult;

    public sealed record Refused(string Code, string Reason) : ChangePlanResult;

    public sealed record Failure(string Code, string Message) : ChangePlanResult;
}
