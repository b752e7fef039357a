using System.Globalization;
using MelraNo.Core.Bankroll;
using MelraNo.Core.Hands;

namespace MelraNo.Data;

/// <summary>
/// Чистая математика банкрола per-room: anchor комнаты, breakdown, фильтр движений,
/// покерный результат по комнатам и датам (с anchor-гейтом по источнику руки), кривая баланса.
/// </summary>
public static class BankrollMath
{
    /// <summary>
    /// Parses with the invariant culture and returns null instead of throwing, so an unreadable
    /// date is treated as missing by every caller.
    /// </summary>
    private static DateTime? Parse(string iso) =>
        DateTime.TryParse(iso, CultureInfo.InvariantCulture, DateTimeStyles.None, out var d) ? d : null;

    /// <summary>Anchor комнаты = occurred_at последнего (по времени) movement типа initial.</summary>
    public static RoomAnchor ResolveRoomAnchor(IReadOnlyList<BankrollMovement> movements)
    {
        string? last = null;
        DateTime? lastDt = null;
        foreach (var m in movements) {
            if (m == null || m.MovementType != "initial") continue;
            var dt = Parse(m.OccurredAt);
            // The >= means that when two initial movements share a timestamp, the later one in
            // list order wins. Initial movements whose date cannot be parsed are never chosen as
            // the anchor.
            if (dt is { } h && (lastDt == null || h >= lastDt.Value)) {
                lastDt = h; last = m.OccurredAt;
            }
        }
        return new RoomAnchor(last, last != null);
    }

    /// <summary>
    /// BalanceCents = funds + cashflow + poker, where poker is passed in already gated. For
    /// example, initial 10000, deposit 5000, withdrawal -2000 and poker 700 give 13700.
    /// </summary>
    public static RoomBreakdown ComputeRoomBreakdown(IReadOnlyList<BankrollMovement> movements, long pokerResultCents, string? anchorIso)
    {
        var anchor = anchorIso is { } a ? Parse(a) : null;
        long funds = 0, cashflow = 0, excluded = 0;
        var excludedCount = 0;
        foreach (var m in movements) {
            if (m == null) continue;
            // With no anchor (or an anchor that cannot be parsed), nothing is excluded, and every
            // movement counts toward funds or cashflow.
            if (anchor != null) {
                var dt = Parse(m.OccurredAt);
                // Движения до anchor и с неразбираемой датой исключаются.
                if (dt == null || dt < anchor.Value) {
                    excludedCount++;
                    excluded += m.AmountCents;
                    continue;
                }
            }
            if (m.MovementType == "initial") funds += m.AmountCents;
            else cashflow += m.AmountCents;
        }
        return new RoomBreakdown(funds, cashflow, pokerResultCents, funds + cashflow + pokerResultCents, excludedCount, excluded);
    }

    /// <summary>Reconcile vs latest snapshot (diff = computed − snapshot), same currency.</summary>
    public static Reconciliation Reconcile(long computedCents, long snapshotCents) =>
        new(computedCents - snapshotCents, computedCents - snapshotCents == 0);

    /// <summary>
    /// Dates are compared on their first 10 characters as ordinal strings, so both bounds are
    /// inclusive whole days. An empty string is treated the same as null, meaning no filter.
    /// </summary>
    public static IReadOnlyList<BankrollMovement> FilterMovements(
        IReadOnlyList<BankrollMovement> movements, string? platformCode, string? movementType, string? dateFrom, string? dateTo)
    {
        var platform = string.IsNullOrEmpty(platformCode) ? null : platformCode;
        var type = string.IsNullOrEmpty(movementType) ? null : movementType;
        var from = string.IsNullOrEmpty(dateFrom) ? null : Slice10(dateFrom);
        var to = string.IsNullOrEmpty(dateTo) ? null : Slice10(dateTo);
        var result = new List<BankrollMovement>();
        foreach (var m in movements) {
            if (m == null) continue;
            if (platform != null && m.PlatformCode != platform) continue;
            if (type != null && m.MovementType != type) continue;
            var d = Slice10(m.OccurredAt);
            if (from != null && string.Compare(d, from, StringComparison.Ordinal) < 0) continue;
            if (to != null && string.Compare(d, to, StringComparison.Ordinal) > 0) continue;
            result.Add(m);
        }
        return result;
    }

    /// <summary>Покерный чистый результат по комнате; строки с датой раньше anchor комнаты отбрасываются.
    /// Комнаты резолвятся по источнику руки (платформа, валюта); каждая комната из anchors присутствует в результате.</summary>
    public static IReadOnlyDictionary<string, long> PokerResultByRoom(
        IReadOnlyList<HeroResultRow> rows, IReadOnlyDictionary<string, string?> anchors, Func<string, HandSource?> sourceOf)
    {
        // A source that does not resolve to any room in the anchors is dropped, so its rows are
        // skipped entirely.
        var roomOf = BankrollRoomJoin.Resolve(anchors.Keys, sourceOf).Item1;
        var anchorOf = AnchorsBySource(anchors, roomOf);
        // Pre-seeding each room with 0 guarantees a key for rooms that have no rows at all.
        var result = anchors.Keys.ToDictionary(k => k, _ => 0L, StringComparer.Ordinal);
        foreach (var r in rows) {
            var src = new HandSource(r.Platform, r.Currency);
            if (!roomOf.TryGetValue(src, out var room)) continue;
            // The indexer cannot miss here, because anchorOf is built from the same roomOf keys.
            var anchor = anchorOf[src];
            // This compares the row's full DateTime, so a row earlier on the anchor's own day is
            // still dropped.
            if (anchor == null || r.Date >= anchor.Value) result[room] += r.NetCents;
        }
        return result;
    }

    private static Dictionary<HandSource, DateTime?> AnchorsBySource(
        IReadOnlyDictionary<string, string?> anchors, IReadOnlyDictionary<HandSource, string> roomOfSource)
    {
        var result = new Dictionary<HandSource, DateTime?>();
        foreach (var (src, room) in roomOfSource) {
            // An anchor string that cannot be parsed becomes null, which turns the gate off for
            // that source.
            var iso = anchors[room];
            result[src] = iso != null ? Parse(iso) : null;
        }
        return result;
    }

    /// <summary>Есть ли у комнаты funding (initial/deposit) на дату или ранее.</summary>
    public static bool RoomHasFundingOnOrBefore(IReadOnlyList<BankrollMovement> roomMovements, string occurredIso)
    {
        var date = Slice10(occurredIso);
        foreach (var m in roomMovements) {
            if (m == null) continue;
            if (m.MovementType is not ("initial" or "deposit")) continue;
            // The first qualifying movement returns true immediately, so the order of the list
            // does not matter.
            if (string.CompareOrdinal(Slice10(m.OccurredAt), date) <= 0) return true;
        }
        return false;
    }

    /// <summary>Движения, попадающие под per-room anchor-гейт: без anchor — все, кроме initial; с anchor — occurred_at ≥ anchor.
    /// Комната, отсутствующая в anchors, исключена целиком.</summary>
    public static IReadOnlyList<BankrollMovement> CountedMovements(
        IReadOnlyList<BankrollMovement> movements, IReadOnlyDictionary<string, string?> anchors)
    {
        var result = new List<BankrollMovement>();
        foreach (var m in movements) {
            if (m == null) continue;
            // The lookup uses the anchors dictionary's own comparer for PlatformCode.
            if (!anchors.TryGetValue(m.PlatformCode, out var anchor)) continue;
            if (anchor == null) {
                // With no anchor, initial rows are left out, so their amounts never enter the
                // curve.
                if (m.MovementType != "initial") result.Add(m);
            } else if (string.CompareOrdinal(m.OccurredAt, anchor) >= 0) {
                result.Add(m);
            }
        }
        return result;
    }

    /// <summary>Покерные суммы, сгруппированные по дате (yyyy-MM-dd), по возрастанию даты. Строки с датой раньше anchor
    /// комнаты отбрасываются; onlyRoom != null — только суммы этой комнаты.</summary>
    public static IReadOnlyList<(string DateIso, long NetCents)> PokerByDate(
        IReadOnlyList<HeroResultRow> rows, IReadOnlyDictionary<string, string?> anchors,
        Func<string, HandSource?> sourceOf, string? onlyRoom = null)
    {
        var roomOf = BankrollRoomJoin.Resolve(anchors.Keys, sourceOf).Item1;
        var anchorOf = AnchorsBySource(anchors, roomOf);
        var sums = new Dictionary<string, long>(StringComparer.Ordinal);
        foreach (var r in rows) {
            var src = new HandSource(r.Platform, r.Currency);
            // Sources that do not belong to any room are skipped. This check also guards the
            // roomOf lookup on the next line.
            if (!anchorOf.TryGetValue(src, out var anchor)) continue;
            if (onlyRoom != null && roomOf[src] != onlyRoom) continue;
            if (anchor != null && r.Date < anchor.Value) continue;
            var date = r.Date.ToString("yyyy-MM-dd", CultureInfo.InvariantCulture);
            sums[date] = (sums.TryGetValue(date, out var sum) ? sum : 0L) + r.NetCents;
        }
        // Порядок — ordinal: ISO-строки дат сравниваем лексикографически.
        return sums.OrderBy(kv => kv.Key, StringComparer.Ordinal)
                   .Select(kv => (kv.Key, kv.Value)).ToList();
    }

    /// <summary>Кривая банкрола (gross): точка на каждую дату движения или покера. BankrollCents = сумма движений
    /// и покера на дату включительно, PokerCents = сумма покера на дату включительно.</summary>
    public static IReadOnlyList<BalancePoint> BuildBalanceSeries(
        IReadOnlyList<BankrollMovement> countedMovements, IReadOnlyList<(string DateIso, long NetCents)> pokerByDate)
    {
        // Each date gets exactly one point, even when movements and poker fall on the same day.
        var dates = new SortedSet<string>(StringComparer.Ordinal); // ordinal: ISO-даты сравниваем лексикографически
        foreach (var m in countedMovements) if (m != null) dates.Add(Slice10(m.OccurredAt));
        foreach (var (grain, _) in pokerByDate) dates.Add(Slice10(grain));
        var series = new List<BalancePoint>(dates.Count);
        foreach (var date in dates) {
            // Totals are recomputed from scratch for every date, so the cost is O(dates ×
            // (movements + poker)). The result is the same as a running sum.
            long baseline = 0;
            foreach (var m in countedMovements)
                if (m != null && string.CompareOrdinal(Slice10(m.OccurredAt), date) <= 0) baseline += m.AmountCents;
            long poker = 0;
            foreach (var (grain, net) in pokerByDate)
                if (string.CompareOrdinal(Slice10(grain), date) <= 0) poker += net;
            // Example: a deposit of 5000 on day 1 and poker of 300 on day 2 give points (5000, 0)
            // and (5300, 300).
            series.Add(new BalancePoint(date, baseline + poker, poker));
        }
        return series;
    }

    /// <summary>
    /// Strings of 10 characters or fewer are returned unchanged, which keeps the yyyy-MM-dd prefix
    /// of a timestamp.
    /// </summary>
    private static string Slice10(string s) => s.Length > 10 ? s[..10] : s;
}
