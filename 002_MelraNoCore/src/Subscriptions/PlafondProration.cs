namespace MelraNo.Core.Subscriptions;

/// <summary>
/// Pro-rates a banked plafond delta across the remainder of a changed billing window, so the
/// replacement entitlement is worth the time actually left. Pure.
/// </summary>
public static class PlafondProration
{
    /// <summary>
    /// Remaining fraction of <c>[windowStart, windowEnd)</c> as of <paramref name="from"/> (prorate
    /// at the change), clamped to <c>[0, 1]</c>. Degenerate window (<c>windowEnd ≤ windowStart</c>)
    /// → 1; <c>from ≤ windowStart</c> → 1; <c>from ≥ windowEnd</c> → 0.
    /// </summary>
    public static double Fraction(DateTime windowStart, DateTime windowEnd, DateTime from)
    {
        // The length is taken in ticks, so sub-second precision is kept; a window of 30 days
        // changed with 12 days left gives 0.4.
        var total = (windowEnd - windowStart).Ticks;
        // An empty or inverted window counts as fully remaining, so the delta is granted
        // unprorated rather than zeroed.
        if (total <= 0) return 1.0;
        if (from <= windowStart) return 1.0;
        if (from >= windowEnd) return 0.0;
        return (double)(windowEnd - from).Ticks / total;
    }

    /// <summary>
    /// Rounds <c>credits × fraction</c> to the shared credit unit. <c>fraction ≥ 1</c> or
    /// <c>credits ≤ 0</c> → <c>max(credits, 0)</c>; <c>fraction ≤ 0</c> → 0.
    /// </summary>
    public static long Apply(long credits, double fraction)
    {
        // A fraction of 1 or more returns the credits untouched and never inflates them; negative
        // credits become 0.
        if (credits <= 0 || fraction >= 1.0) return Math.Max(credits, 0);
        if (fraction <= 0.0) return 0L;
        // For example, 300 credits at 0.4 gives 120 before snapping to the credit unit.
        return CreditUnit.Nearest(credits * fraction);
    }
}
