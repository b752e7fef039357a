using MelraNo.Core.Hands;
using MelraNo.Core.Players;

namespace MelraNo.Data;

/// <summary>
/// The live dashboard model. One <see cref="LiveTableView"/> per open window / tracked
/// table: the identifying data up top (stakes, opponents, table time) and the live session
/// below — hands played, win/loss, and the recent hands (cards, position, hand type).
/// </summary>
public static class LiveSession
{
    /// <summary>
    /// Builds one view per table name that has at least one row, so a tracked table with no hands
    /// gets no view. Names are grouped by exact ordinal match, and the views come back with the
    /// most recently active table first.
    /// </summary>
    public static IReadOnlyList<LiveTableView> Build(
        IReadOnlyList<LiveHandRow> rows,
        IReadOnlyDictionary<string, IReadOnlyList<LiveOpponentView>> opponentsByTable,
        int recentLimit = 20)
    {
        var tables = new List<LiveTableView>();
        foreach (var tableRows in rows.GroupBy(r => r.TableName, StringComparer.Ordinal))
        {
            // Newest first: ordered[0] is the latest hand, the last element is the first hand of
            // the sitting, and Take keeps the most recent ones.
            var ordered = tableRows.OrderByDescending(r => r.PlayedAt).ToList();
            var handCount = ordered.Count;
            var net = Money.Sum(ordered.Select(r => r.Net));
            double? bbPer100 = null;
            // Hands whose big blind is zero or below are left out of bb/100, which avoids dividing
            // by zero; with none left the value stays null.
            var withBb = ordered.Where(r => r.BbCents > 0).ToList();
            if (withBb.Count > 0)
                bbPer100 = withBb.Sum(r => (double)r.NetCents / r.BbCents) / withBb.Count * 100;
            // Example: 3 showdowns in 12 hands give 25.0.
            double? showdownPct = handCount > 0
                ? 100.0 * ordered.Count(r => r.WentToShowdown) / handCount
                : null;

            var recent = ordered.Take(recentLimit)
                .Select(r => new LiveRecentHand(
                    r.PlayedAt, r.Position, r.Cards, r.HandType, r.Net, r.HandId, r.Analyzable))
                .ToList();

            // Stakes are taken from the latest hand.
            var nl = ordered[0].Nl;
            tables.Add(new LiveTableView(
                tableRows.Key,
                nl,
                handCount,
                net,
                bbPer100,
                showdownPct,
                ordered[ordered.Count - 1].PlayedAt,
                ordered[0].PlayedAt,
                opponentsByTable.TryGetValue(tableRows.Key, out var opp)
                    ? opp
                    : Array.Empty<LiveOpponentView>(),
                recent));
        }
        return tables.OrderByDescending(t => t.EndAt).ToList();
    }

    /// <summary>
    /// Keeps only the CURRENT SITTING of a table: ordering the rows chronologically and
    /// walking them backwards, stops at the first gap exceeding <paramref name="maxGap"/> —
    /// the rows after the break are the sitting still in progress; older sittings of the
    /// same table are history. With no break inside the window, returns everything given.
    /// </summary>
    public static IReadOnlyList<LiveHandRow> CurrentSitting(IReadOnlyList<LiveHandRow> rows, TimeSpan maxGap)
    {
        if (rows.Count <= 1)
            return rows;

        var ordered = rows.OrderBy(r => r.PlayedAt).ToList();
        var start = 0;
        // Walking backwards finds the latest break. Example with a 45-minute gap: 10:00, 10:05,
        // 11:00, 11:10 splits at the 55-minute pause and keeps 11:00 and 11:10. A pause of exactly
        // maxGap does not split.
        for (var i = ordered.Count - 1; i > 0; i--)
        {
            if (ordered[i].PlayedAt - ordered[i - 1].PlayedAt > maxGap)
            {
                start = i;
                break;
            }
        }

        // The result is always in chronological order, even when nothing is trimmed.
        return start == 0 ? ordered : ordered.GetRange(start, ordered.Count - start);
    }

    /// <summary>
    /// For a runtime window: only the sitting currently being played counts — the hands
    /// of the source file of the latest hand are the sitting in progress. When the rows
    /// carry no source file, the gap heuristic of <see cref="CurrentSitting"/> is the fallback.
    /// </summary>
    public static IReadOnlyList<LiveHandRow> CurrentSittingByFile(IReadOnlyList<LiveHandRow> rows, TimeSpan maxGap)
    {
        if (rows.Count <= 1)
            return rows;

        var ordered = rows.OrderBy(r => r.PlayedAt).ToList();
        var latestFile = ordered[ordered.Count - 1].SourceFile;
        if (string.IsNullOrEmpty(latestFile))
            return CurrentSitting(ordered, maxGap);

        // Exact ordinal match; rows from other files are dropped even if they fall between this
        // file's hands.
        return ordered.Where(r => r.SourceFile == latestFile).ToList();
    }
}
