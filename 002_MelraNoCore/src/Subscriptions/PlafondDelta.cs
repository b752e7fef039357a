namespace MelraNo.Core.Subscriptions;

/// <summary>
/// What a plan change adds to the headroom accumulator (credits UNPRORATED; prorate with
/// <see cref="PlafondProration"/> for the changed window). Positive only on an upgrade — a
/// downgrade adds nothing and leaves headroom at what's already banked.
/// </summary>
public static class PlafondDelta
{
    /// <summary>
    /// <c>new − current</c> when the window expands (<c>newGrant</c> strictly greater than
    /// <c>currentGrant</c>); <c>0</c> when it doesn't or when <paramref name="newGrant"/> is null
    /// (un-mapped plan — fail closed). <paramref name="currentGrant"/> null (live-cap sentinel) →
    /// 0, since a live plan's headroom re-derives at use time and needs no banked accumulation.
    /// </summary>
    public static long Compute(long? currentGrant, long? newGrant)
    {
        // An unmapped target plan fails closed and banks nothing.
        if (newGrant is null) return 0L;
        // A null current grant becomes long.MaxValue, so no new grant can exceed it and the delta
        // is 0; this also keeps the subtraction from overflowing.
        var cur = currentGrant ?? long.MaxValue;
        // For example, current 500 and new 800 give 300, while 800 down to 500 gives 0.
        return newGrant.Value <= cur ? 0L : newGrant.Value - cur;
    }
}
