/*
 * Grades a hero's per-format stat counters against the targets of a format profile. It produces
 * three results: table rows, a playing-style profile and a sample-size badge. BuildTable walks
 * HeroTargets.Stats in order and turns each counter into a percentage. When the profile has a
 * target for a stat, that row also gets a band, a grade and a status string. Profile sorts VPIP
 * and PFR against the profile's thresholds, and Reliability maps a hand count to a badge. Each
 * result carries a note code from HeroGradingCodes plus arguments, not finished text.
 */
using System;
using System.Collections.Generic;
using MelraNo.Core.Players;

namespace MelraNo.Data;

public static class HeroGrading
{
    public static IReadOnlyList<HeroStatRow> BuildTable(FormatCounters hero)
    {
        var profile = hero.Profile;
        // Capacity matches the stat count, since exactly one row is added per stat, in
        // HeroTargets.Stats order.
        var rows = new List<HeroStatRow>(HeroTargets.Stats.Count);
        foreach (var stat in HeroTargets.Stats)
        {
            double? pct = null;
            var opp = 0;
            // A missing counter or zero opportunities leaves pct null and opp 0, so nothing
            // divides by zero; Num 12 of Opp 40 gives pct 30.0.
            if (hero.Counters.TryGetValue(stat.Code, out var counter) && counter.Opp > 0)
            {
                pct = 100.0 * counter.Num / counter.Opp;
                opp = counter.Opp;
            }
            var target = profile?.TargetOf(stat.Code);
            // With no profile or no target for this code, the row keeps the stat's own code and
            // label, with no band, a Neutral grade and an empty status.
            if (target is null)
            {
                rows.Add(new HeroStatRow(stat.Code, stat.Label, pct, opp, null, StatGrade.Neutral, ""));
                continue;
            }
            var band = pct.HasValue ? (HeroBand?)HeroTargets.BandOf(target, pct.Value) : null;
            // Code and label come from the target here, and a null pct gives a null band, which
            // Grade maps to Neutral.
            rows.Add(new HeroStatRow(target.Code, target.Label, pct, opp, band, Grade(band), Status(target.Ideal, pct)));
        }
        return rows;
    }

    /// <summary>
    /// The Ideal band grades Good, any band HeroTargets.IsLeak accepts grades Bad, and null or any
    /// other band is Neutral.
    /// </summary>
    private static StatGrade Grade(HeroBand? band) => band switch
    {
        HeroBand.Ideal => StatGrade.Good,
        { } b when HeroTargets.IsLeak(b) => StatGrade.Bad,
        _ => StatGrade.Neutral,
    };

    /// <summary>
    /// Both range ends are inclusive: ideal (20, 28) with pct 31.5 gives "▼ 20–28%", pct 15 gives
    /// "▲", and 20 through 28 give "✓".
    /// </summary>
    private static string Status((int Low, int High) ideal, double? pct)
    {
        if (pct is not { } p)
        {
            return "";
        }
        var range = $"{ideal.Low}–{ideal.High}%";
        if (p < ideal.Low)
        {
            return "▲ " + range;
        }
        return p > ideal.High ? "▼ " + range : "✓ " + range;
    }

    public static HeroProfile Profile(FormatProfile? profile, double? vpip, double? pfr)
    {
        // No profile, a missing VPIP or PFR, or a VPIP of zero or less yields the placeholder tag
        // "—" with the no-data note.
        if (profile is null || vpip is not { } v || pfr is not { } r || v <= 0)
        {
            return new HeroProfile("—", StatGrade.Neutral, HeroGradingCodes.ProfileNoData);
        }
        var rules = profile.HeroProfile;
        // PFR over VPIP, with the divisor floored at 1, so v 24 and r 18 give 0.75; the floor only
        // acts when v is between 0 and 1.
        var ratio = r / Math.Max(v, 1);
        // Checks run in order (Nit, then Maniac, then solid TAG), so overlapping thresholds
        // resolve to the first match; anything left becomes a Neutral TAG.
        if (v < rules.NitVpipBelow)
        {
            return new HeroProfile("Nit", StatGrade.Bad, HeroGradingCodes.ProfileNit);
        }
        if (v > rules.ManiacVpipAbove && r > rules.ManiacPfrAbove)
        {
            return new HeroProfile("Maniac", StatGrade.Bad, HeroGradingCodes.ProfileManiac);
        }
        if (v >= rules.SolidVpip.Low && v <= rules.SolidVpip.High && ratio >= rules.SolidRatioFrom)
        {
            // The solid note gets the format's table size as its only argument.
            return new HeroProfile("TAG", StatGrade.Good, HeroGradingCodes.ProfileTagSolid, [profile.Format.TableSize]);
        }
        return new HeroProfile("TAG", StatGrade.Neutral, HeroGradingCodes.ProfileTagOk);
    }

    /// <summary>
    /// Bands: 0 or less gives None with no arguments, 1000+ Full, 500–999 Mid and 200–499 Low (both
    /// Partial), and 1–199 Insufficient; every other badge carries the hand count.
    /// </summary>
    public static ReliabilityBadge Reliability(int hands)
    {
        if (hands <= 0)
        {
            return new ReliabilityBadge(HeroGradingCodes.ReliabilityNone, SampleWeight.None);
        }
        if (hands >= 1000)
        {
            return new ReliabilityBadge(HeroGradingCodes.ReliabilityFull, [hands], SampleWeight.Full);
        }
        if (hands >= 500)
        {
            return new ReliabilityBadge(HeroGradingCodes.ReliabilityMid, [hands], SampleWeight.Partial);
        }
        if (hands >= 200)
        {
            return new ReliabilityBadge(HeroGradingCodes.ReliabilityLow, [hands], SampleWeight.Partial);
        }
        return new ReliabilityBadge(HeroGradingCodes.ReliabilityInsufficient, [hands], SampleWeight.Insufficient);
    }
}
