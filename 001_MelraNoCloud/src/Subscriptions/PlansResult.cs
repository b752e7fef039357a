namespace MelraNo.Cloud.Subscriptions;

using System.Collections.Generic;
using MelraNo.Core.Subscriptions;

/// <summary>Outcome of a plans query. Failures are explicit (no null/empty pretending to be "no plans").</summary>
public abstract record PlansResult
{
    /// <summary>
    /// With only a private constructor, Ok and Failure are the only possible results, so callers
    /// must handle failure instead of treating an empty list as one.
    /// </summary>
    private PlansResult() { }

    /// <summary>Plans were retrieved successfully (the list may legitimately be empty).</summary>
    public sealed record Ok(IReadOnlyList<SubscriptionPlan> Plans) : PlansResult;

    /// <summary>The plans query failed (transport, unreachable cloud, or unexpected status).</summary>
    public sealed record Failure(string Code, string Message) : PlansResult;
}
