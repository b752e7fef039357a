using System.Globalization;
using MelraNo.Core.Hands;

namespace MelraNo.Core.Subscriptions;

/// <summary>
/// The two figures a plan is highlighted by on the commercial surfaces: the stake its price anchors
/// to, and its analyses per day.
/// </summary>
public static class PlanPitch
{
    /// <summary>The per-day divisor — a commercial day, deliberately not the 31 of a real month.</summary>
    private const int DaysInMonth = 30;

    /// <summary>
    /// A plan whose per-day figure would fall below this is one analysis a day or less — the claim it
    /// is worth advertising has collapsed, so the figure is left out rather than pitched.
    /// </summary>
    private const long MinPerDay = 2;

    /// <summary>
    /// The stake a plan's price anchors to, from its ceiling, else from its price. <c>null</c> for a
    /// non-AI plan, a plan without a positive price, a stake that doesn't parse, or a price above the
    /// anchor — the surface then shows no figure rather than a wrong one.
    /// </summary>
    public static BuyInAnchor? BuyIn(SubscriptionPlan plan)
    {
        // Only AI-line plans carry a stake anchor.
        if (plan.Line != SubscriptionLine.Ai) return null;
        var priceCents = plan.PriceMonthCents;
        if (priceCents is null or <= 0) return null;

        // The coaching ceiling the admin set, else the price in whole euro.
        var withCeiling = plan.StakeCeilingCents.HasValue;
        // Without a ceiling the whole-euro price is used as big-blind cents, so a 20.00 € price
        // (2000 cents) gives raw 20 and a 0.20 big blind; integer division drops leftover cents.
        var raw = withCeiling ? plan.StakeCeilingCents!.Value : priceCents.Value / 100;

        // Only a label parsing as NL plus digits is accepted, and the anchor is then rebuilt from
        // that label's number.
        if (Canonical(raw) is not (var level, var rawBbCents)) return null;
        // For NL20 this gives 2000 cents, so a 20.00 € price is Exact and 15.00 € is below the
        // anchor.
        var anchorCents = rawBbCents * 100;

        // A price above the anchor would claim headroom the plan cannot deliver. Show no figure
        // rather than a false one.
        return priceCents > anchorCents ? null : new BuyInAnchor(level, priceCents == anchorCents, !withCeiling);
    }

    /// <summary>
    /// Analyses a day for a monthly analysis budget, or <c>null</c> when the budget is none or
    /// one a day or less. The division floors; the flag tells whether it was exact.
    /// </summary>
    public static DailyRate? PerDay(long monthlyAnalyses)
    {
        if (monthlyAnalyses <= 0) return null;
        // Integer division floors, so 100 analyses give 3 a day and the flag reports the result as
        // inexact; 90 gives exactly 3.
        var perDay = monthlyAnalyses / DaysInMonth;
        // Any budget under 60 a month gives below 2 a day and is not pitched.
        return perDay < MinPerDay ? null : new DailyRate(perDay, monthlyAnalyses % DaysInMonth == 0);
    }

    /// <summary>The stake for a buy-in, snapped to the canonical label, with the label's number;
    /// <c>null</c> when it doesn't parse to one.</summary>
    private static (string Level, int BbCents)? Canonical(int rawBbCents)
    {
        if (rawBbCents <= 0) return null;
        // The big blind is passed in euro, so 20 cents becomes 0.20.
        var level = StakeLevel.FromBigBlind(rawBbCents / 100m);
        return level.Length > 2
               && level.StartsWith("NL", StringComparison.Ordinal)
               && int.TryParse(level.AsSpan(2), NumberStyles.None, CultureInfo.InvariantCulture, out var bb)
            ? (level, bb)
            : null;
    }
}

/// <summary>What a plan's price buys: the stake the price anchors to, and whether it anchors exactly.</summary>
/// <param name="Level">Canonical stake label, e.g. <c>NL20</c>.</param>
/// <param name="Exact">Whether the asking price is exactly <paramref name="Level"/>'s anchor, as opposed to below it.</param>
/// <param name="Uncapped">The plan set no ceiling, so the anchor came from its price alone.</param>
public sealed record BuyInAnchor(string Level, bool Exact, bool Uncapped);
