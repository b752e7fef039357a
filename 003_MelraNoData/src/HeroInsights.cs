/*
 * Turns a hero's stat counters and per-position results into three lists (leaks, strengths and
 * tips), each carried as a localization code with argument values. Build returns nothing for
 * samples under 100 hands. Otherwise each tracked stat goes through Band, which compares its
 * rounded percentage with the format profile's target band; then come the PFR-to-VPIP ratio check
 * and the per-hand position results. Tips are derived afterwards only from which leak codes were
 * recorded, so every leak check must run before the tip section. Pct and Reliable supply the
 * percentage and the sample gate that both stages share.
 */
using System.Globalization;
using MelraNo.Core.Hands;
using MelraNo.Core.Localization;
using MelraNo.Core.Players;

namespace MelraNo.Data;

// rules-based 진단(local-only). LLM/네트워크 없음. 포맷 목표치(HeroTarget)
//  에 현재 성과 구간을 맞춰 "새는 곳 / 손대지 말 곳 / 팁" 을 뽑는다. 목표=적정 구간.
//  결과는 구조화 코드+수치(LocalizedText).
public static class HeroInsights
{
    /// <summary>
    /// Hand count below which a profiled result also gets the more-hands tip; samples of 100 to 199
    /// hands reach that tip.
    /// </summary>
    private const int EnoughHands = 200;

    public static InsightsResult Build(int hands,
        FormatCounters hero, IReadOnlyList<PositionResult> byPosition)
    {
        var h = hero.Counters;
        var profile = hero.Profile;
        var leaks = new List<InsightItem>();
        var strengths = new List<InsightItem>();
        var tips = new List<LocalizedText>();
        // Linear search over the recorded leaks; it only sees leaks added before the call, which
        // is why the ratio check and the tips come after the Band calls.
        bool Has(string code) => leaks.Any(p => p.Code == code);
        object[] Goal(string code)
        {
            var t = profile?.TargetOf(code);
            // The arguments are ideal low, ideal high and table size; with no profile or target
            // this is an empty array and the tip is still added without values.
            return t == null ? [] : [t.Ideal.Lo, t.Ideal.Hi, profile!.Format.TableSize];
        }
        // Under 100 hands every list comes back empty, because tips has nothing in it yet at this
        // point.
        if (hands < 100) return new InsightsResult([], [], tips);

        // 구간 밖 = 새는 곳(낮으면 타이트/수동, 높으면 과도/공격). 포맷별 목표치 기준.
        int? vpip = Pct(h, "VPIP"), pfr = Pct(h, "PFR");
        Band(leaks, strengths, profile, h, "VPIP",
            "analysis.leak.vpip.tight", "analysis.leak.vpip.loose", "analysis.strength.vpip.ok");
        // Passing null as the ideal code means an in-band PFR never becomes a strength here; the
        // ratio check below is the only PFR strength.
        Band(leaks, strengths, profile, h, "PFR",
            "analysis.leak.pfr.passive", "analysis.leak.pfr.high", null);
        Band(leaks, strengths, profile, h, "THREE_BET",
            "analysis.leak.bet3.low", "analysis.leak.bet3.high", "analysis.strength.bet3.ok");
        Band(leaks, strengths, profile, h, "FOLD_TO_THREE_BET",
            "analysis.leak.f3b.low", "analysis.leak.f3b.high", "analysis.strength.f3b.ok");
        Band(leaks, strengths, profile, h, "CBET_FLOP",
            "analysis.leak.cbet.low", "analysis.leak.cbet.high", "analysis.strength.cbet.ok");
        Band(leaks, strengths, profile, h, "FOLD_TO_CBET_FLOP",
            "analysis.leak.fcbet.low", "analysis.leak.fcbet.high", "analysis.strength.fcbet.ok");
        Band(leaks, strengths, profile, h, "WTSD",
            "analysis.leak.wtsd.low", "analysis.leak.wtsd.high", "analysis.strength.wtsd.ok");

        // PFR/VPIP 비율: HeroRelation 기준 미만이면 수동형 누수, 기준 초과 + PFR 기준 이상이면 공격형 강점.
        var rel = profile?.HeroRelation;
        if (rel != null && pfr.HasValue)
        {
            var p = pfr.Value;
            if (vpip.HasValue)
            {
                var v = vpip.Value;
                // The ratio is skipped when PFR is already out of its band, so one stat does not
                // produce two PFR leaks.
                if (Reliable(h, "PFR") && Reliable(h, "VPIP")
                    && !Has("analysis.leak.pfr.passive") && !Has("analysis.leak.pfr.high"))
                {
                    // Math.Max keeps a VPIP that rounds to 0 from dividing by zero. Example: PFR
                    // 12 and VPIP 30 give 0.4, reported as "40".
                    double ratio = (double)p / Math.Max(v, 1);
                    if (ratio < rel.LoosePassiveRatioBelow)
                        leaks.Add(new InsightItem("analysis.leak.pfr.loose_passive", [Round0(ratio * 100)]));
                    else if (ratio > rel.AggressiveRatioAbove && p >= rel.AggressivePfrFrom)
                        strengths.Add(new InsightItem("analysis.strength.pfr.aggressive", [p, Round0(ratio * 100)]));
                }
            }
        }

        // 포지션별 손익 (30핸드+): 핸드당 손익 기준.
        foreach (var pos in PositionName.All)
        {
            var r = byPosition.FirstOrDefault(x => x.Position == pos);
            // Positions with fewer than 30 hands or no cent amount are skipped rather than judged.
            if (r == null || r.Hands < 30 || r.Pnl.Cents is not { } positionCents) continue;
            // Converts cents to units per hand: −1500 cents over 100 hands gives −0.15.
            var per = (double)positionCents / r.Hands / 100.0;
            var perText = MoneyText.SignedPerHand(r.Pnl, r.Hands);
            if (pos == "BTN" && per < -0.05)
                leaks.Add(new InsightItem("analysis.leak.pos.btn_loss", [perText, r.Hands]));
            // The comparison is strict, so exactly −0.15 per hand in a blind is not a leak.
            if (pos is "BB" or "SB" && per < -0.15)
                leaks.Add(new InsightItem("analysis.leak.pos.blind_loss", [pos, perText]));
            if (pos == "CO" && per < 0)
                leaks.Add(new InsightItem("analysis.leak.pos.co_loss", [perText, r.Hands]));
            // 값 기준(per) 강점.
            if (pos is "BTN" or "CO" && per > 0.10)
                strengths.Add(new InsightItem("analysis.strength.pos.gain", [pos, perText, r.Hands]));
        }

        // 포맷 목표치 기준 팁.
        if (Has("analysis.leak.f3b.high")) tips.Add(new LocalizedText("analysis.tip.f3b_high", Goal("FOLD_TO_THREE_BET")));
        // Tips follow the order of these lines, not the order in which leaks were found.
        if (Has("analysis.leak.vpip.tight")) tips.Add(new LocalizedText("analysis.tip.vpip_tight"));
        if (Has("analysis.leak.pfr.passive")) tips.Add(new LocalizedText("analysis.tip.pfr_passive", Goal("PFR")));
        if (Has("analysis.leak.pfr.high")) tips.Add(new LocalizedText("analysis.tip.pfr_high", Goal("PFR")));
        if (Has("analysis.leak.wtsd.high")) tips.Add(new LocalizedText("analysis.tip.wtsd_high", Goal("WTSD")));
        if (Has("analysis.leak.wtsd.low")) tips.Add(new LocalizedText("analysis.tip.wtsd_low"));
        if (Has("analysis.leak.cbet.high")) tips.Add(new LocalizedText("analysis.tip.cbet_high"));
        if (Has("analysis.leak.fcbet.high")) tips.Add(new LocalizedText("analysis.tip.fcbet_high"));
        if (Has("analysis.leak.pos.btn_loss")) tips.Add(new LocalizedText("analysis.tip.pos_btn"));
        if (Has("analysis.leak.vpip.loose")) tips.Add(new LocalizedText("analysis.tip.vpip_loose"));
        if (Has("analysis.leak.pfr.loose_passive")) tips.Add(new LocalizedText("analysis.tip.pfr_loose_passive"));
        if (Has("analysis.leak.bet3.low")) tips.Add(new LocalizedText("analysis.tip.bet3_low"));
        if (Has("analysis.leak.bet3.high")) tips.Add(new LocalizedText("analysis.tip.bet3_high"));
        if (Has("analysis.leak.f3b.low")) tips.Add(new LocalizedText("analysis.tip.f3b_low"));
        if (Has("analysis.leak.cbet.low")) tips.Add(new LocalizedText("analysis.tip.cbet_low"));
        if (Has("analysis.leak.fcbet.low")) tips.Add(new LocalizedText("analysis.tip.fcbet_low"));
        // Blind and CO losses share one tip, added at most once.
        if (Has("analysis.leak.pos.blind_loss") || Has("analysis.leak.pos.co_loss")) tips.Add(new LocalizedText("analysis.tip.pos_other"));
        // The solid-profile tip needs a profile, no leaks and at least one strength.
        if (profile != null && tips.Count == 0 && leaks.Count == 0 && strengths.Count > 0)
            tips.Add(new LocalizedText("analysis.tip.solid_profile"));

        if (profile != null && hands < EnoughHands)
            tips.Add(new LocalizedText("analysis.tip.more_hands", [hands]));

        return new InsightsResult(leaks, strengths, tips);
    }

    // 스탯이 포맷 목표치(밴드)의 어느 구간인지.
    private static void Band(List<InsightItem> leaks, List<InsightItem> strengths,
        FormatProfile? profile, IReadOnlyDictionary<string, Core.Metrics.MetricCounter> heroStats,
        string code, string low, string high, string? ideal)
    {
        var value = Pct(heroStats, code);
        // Stats with no counter, zero opportunities or too few opportunities are neither leak nor
        // strength.
        if (value is null || !Reliable(heroStats, code)) return;
        var v = value.Value;

        var target = profile?.TargetOf(code);
        // Without a target for this code the stat is not judged at all.
        if (target is null) return;
        var band = HeroTargets.BandOf(target, v);
        // Which leak code is used depends only on the side: below ideal low picks the low code,
        // anything else picks the high code.
        if (HeroTargets.IsLeak(band))
            leaks.Add(new InsightItem(v < target.Ideal.Lo ? low : high, [v]));
        else if (band == HeroBand.Ideal && ideal is not null)
            strengths.Add(new InsightItem(ideal, [v, profile!.Format.TableSize]));
    }

    // 표본(N)이 부족하면 판단하지 않음.
    private static bool Reliable(IReadOnlyDictionary<string, Core.Metrics.MetricCounter> heroStats, string code)
        => heroStats.TryGetValue(code, out var c)
            && StatReliability.Band(c.Opp, false) >= ReliabilityBand.Low;

    /// <summary>
    /// Rounds half away from zero: 1 hit in 8 opportunities is 12.5, which becomes 13.
    /// </summary>
    private static int? Pct(IReadOnlyDictionary<string, Core.Metrics.MetricCounter> hs, string code)
        => hs.TryGetValue(code, out var c) && c.Opp > 0 ? (int)Math.Round(100.0 * c.Num / c.Opp, MidpointRounding.AwayFromZero) : null;

    /// <summary>
    /// Invariant culture keeps the ratio text free of locale-specific digits or separators.
    /// </summary>
    private static string Round0(double x) => ((int)Math.Round(x, MidpointRounding.AwayFromZero)).ToString(CultureInfo.InvariantCulture);
}
