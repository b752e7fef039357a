namespace MelraNo.Core.Subscriptions;

/// <summary>
/// The monthly windows of AI credits. Without an anchor a window opens on the 1st of the month
/// and closes on the 1st of the next one. With an anchor the window runs from one month-aligned
/// anchor date to the next.
/// </summary>
public static class CreditWindow
{
    /// <summary>
    /// The window an instant falls into. With no anchor that is the calendar month. With one it
    /// is the window between the anchor's month-aligned dates on either side of
    /// <paramref name="nowUtc"/>. The start is inclusive and the end is exclusive.
    /// </summary>
    public static (DateTime startUtc, DateTime endUtc) Monthly(DateTime? anchorUtc, DateTime nowUtc)
    {
        DateTime anchor;
        if (anchorUtc is { } value)
        {
            anchor = value;
        }
        else
        {
            // The Kind is set to Utc so the bounds compare correctly with UTC instants.
            var first = new DateTime(nowUtc.Year, nowUtc.Month, 1, 0, 0, 0, DateTimeKind.Utc);
            return (first, first.AddMonths(1));
        }
        var back = MonthsBack(anchor, nowUtc);
        // Both ends are computed from the anchor itself rather than from each other, so day
        // clamping never builds up. Anchor Jan 31 with now Mar 15 gives Feb 28 to Mar 31 in a
        // non-leap year.
        return (anchor.AddMonths(-back), anchor.AddMonths(-back + 1));
    }

    /// <summary>
    /// The number of full anchored windows that lie between now and an anchor that is still
    /// ahead. Once now has reached the anchor, this is zero.
    /// </summary>
    public static int FullWindowsAfter(DateTime anchorUtc, DateTime nowUtc) =>
        nowUtc >= anchorUtc ? 0 : MonthsBack(anchorUtc, nowUtc) - 1;

    /// <summary>
    /// How many months to step back from the anchor to reach the window that contains now. The
    /// value is negative when now lies past the anchor. It corrects itself for day-of-month
    /// clamping.
    /// </summary>
    private static int MonthsBack(DateTime anchor, DateTime nowUtc)
    {
        // This is a calendar-month estimate only. AddMonths clamps the day, so the result can be
        // one window off and the loops below correct it.
        var back = (anchor.Year - nowUtc.Year) * 12 + (anchor.Month - nowUtc.Month);
        // This loop moves the start back while it still lies after now.
        while (anchor.AddMonths(-back) > nowUtc)
        {
            back++;
        }
        // This loop moves forward while the next start is already at or before now. After it,
        // start <= now < end.
        while (anchor.AddMonths(-back + 1) <= nowUtc)
        {
            back--;
        }
        return back;
    }
}
