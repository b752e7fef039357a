/*
 * Filters hero result rows by date range, stake, platform, format and currency, then reduces what
 * remains to one result. That result holds totals, a big-blinds-per-100 rate, a win-to-loss ratio,
 * showdown rates, a cumulative daily profit curve, and breakdowns by position and hand type.
 * PositionsByFormat reruns Compute once for each distinct format found in the rows, changing only
 * the filter's format.
 */
using MelraNo.Core.Hands;
using MelraNo.Core.Players;

namespace MelraNo.Data;

public sealed record HeroAnalysisResult(
    HeroKpis Kpis,
    IReadOnlyList<PnlPoint> Curve,
    IReadOnlyList<PositionResult> ByPosition,
    IReadOnlyList<TypeResult> ByType);

/// <summary>
/// Pure aggregation of filtered HeroResultRows into the Hero-profile selection:
/// totals, BB/100, WTSD%, W$SD, position and hand-type
/// breakdowns, and the filtered cumulative P&L curve. No DB, no I/O.
/// </summary>
public static class HeroAnalysis
{
    private static readonly HeroHandType[] TypeOrder =
        [HeroHandType.Value, HeroHandType.Bluff, HeroHandType.SemiBluff,
         HeroHandType.FoldPre, HeroHandType.CallDown, HeroHandType.Cooler];

    public static HeroAnalysisResult Compute(IEnumerable<HeroResultRow> rows, AnalysisFilter filter)
    {
        List<HeroResultRow> filtered = rows.Where(r =>
                (filter.From is null || DateOnly.FromDateTime(r.Date) >= filter.From)
             && (filter.To is null || DateOnly.FromDateTime(r.Date) <= filter.To)
             && (string.IsNullOrEmpty(filter.Nl) || r.Nl == filter.Nl)
             && (string.IsNullOrEmpty(filter.Platform) || r.Platform == filter.Platform)
             && (filter.Format is null || r.Format == filter.Format)
             && (filter.Currency is null || r.Currency == filter.Currency))
            .ToList();
        int hands = filtered.Count;
        Money total = Money.Sum(filtered.Select(r => r.Net));

        int showdown = filtered.Count(r => r.WentToShowdown);
        List<HeroResultRow> withBb = filtered.Where(r => r.BbCents > 0).ToList();
        // This is the mean of each hand's net in big blinds, times 100, over rows with a positive
        // big blind only. For example, +200 cents at a 100-cent blind and -50 at a 50-cent blind
        // give (2 + -1) / 2 * 100 = 50. It is null when no row has a big blind.
        double? bb100 = withBb.Count > 0
            ? withBb.Sum(r => (double)r.NetCents / r.BbCents) / withBb.Count * 100.0
            : null;

        // A zero in each currency of the total is added to both wins and losses below.
        Money seed = Money.Sum(total.PresentCurrencies.Select(c => Money.Of(0, c)));
        Money running = Money.Zero;
        Money Run(IEnumerable<HeroResultRow> part) => seed + Money.Sum(part.Select(r => r.Net));
        Money wins = Run(filtered.Where(r => r.NetCents > 0));
        Money losses = -Run(filtered.Where(r => r.NetCents < 0));

        // The ratio exists only when both Cents values are present. Wins of 300 and losses of 100
        // give 3.0. Zero losses give positive infinity if anything was won, and null otherwise.
        double? profitFactor = hands != 0 && wins.Cents is long winCents && losses.Cents is long lossCents
            ? (lossCents != 0 ? winCents / (double)lossCents : winCents > 0 ? double.PositiveInfinity : null)
            : null;
        double? showdownPct = hands > 0 ? 100.0 * showdown / hands : null;
        int showdownWins = filtered.Count(r => r.WentToShowdown && r.NetCents > 0);
        double? wsd = showdown > 0 ? 100.0 * showdownWins / showdown : null;

        // Days are summed in ascending order into the captured running total. Because ToList
        // enumerates once in order, each point is the cumulative net through that day.
        List<PnlPoint> curve = filtered
            .GroupBy(r => DateOnly.FromDateTime(r.Date))
            .OrderBy(g => g.Key)
            .Select(g =>
            {
                running += Money.Sum(g.Select(r => r.Net));
                return new PnlPoint(g.Key, running);
            })
            .ToList();

        // Positions keep the order of PositionName.All, and those with no hands are dropped.
        List<PositionResult> byPosition = PositionName.All
            .Select(pos =>
            {
                List<HeroResultRow> rs = filtered.Where(r => r.Position == pos).ToList();
                return new PositionResult(pos, Money.Sum(rs.Select(r => r.Net)), rs.Count);
            })
            .Where(pr => pr.Hands > 0)
            .ToList();

        var typeAgg = filtered.Where(r => r.HandType is not null)
            .GroupBy(r => r.HandType!.Value)
            .ToDictionary(g => g.Key, g => (Net: Money.Sum(g.Select(r => r.Net)), Hands: g.Count()));
        // Types follow the fixed TypeOrder, and missing types are omitted. Rows without a hand
        // type are excluded, so these counts can add up to fewer than the total hands.
        List<TypeResult> byType = TypeOrder
            .Where(typeAgg.ContainsKey)
            .Select(t => new TypeResult(t, typeAgg[t].Net, typeAgg[t].Hands))
            .ToList();

        return new HeroAnalysisResult(
            new HeroKpis(total, hands, bb100, profitFactor, showdownPct, wins, losses, wsd),
            curve, byPosition, byType);
    }

    /// <summary>The breakdown recomputed within each played hand format, ordered by hand
    /// count and then by format label.</summary>
    public static IReadOnlyList<FormatPositions> PositionsByFormat(
        IEnumerable<HeroResultRow> rows, AnalysisFilter filter)
    {
        // The rows are materialized once so that every per-format Compute call reads the same
        // collection.
        var all = rows as IReadOnlyCollection<HeroResultRow> ?? rows.ToList();
        return all.Where(r => r.Format is not null)
            .Select(r => r.Format!).Distinct()
            .Select(format =>
            {
                // Only Format is replaced, so any format already set in the incoming filter is
                // overridden here.
                HeroAnalysisResult b = Compute(all, filter with { Format = format });
                return new FormatPositions(format, b.Kpis.Hands, b.Kpis.Pnl, b.ByPosition);
            })
            .Where(b => b.Hands > 0)
            .OrderByDescending(b => b.Hands)
            .ThenBy(b => b.Format.Label, StringComparer.Ordinal)
            .ToList();
    }
}
