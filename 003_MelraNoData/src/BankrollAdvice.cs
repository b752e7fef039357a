using System.Collections.Generic;
using System.Globalization;
using MelraNo.Core.Hands;
using MelraNo.Core.Localization;
using MelraNo.Core.Metrics;
using MelraNo.Core.Players;

namespace MelraNo.Data;

/// <summary>
/// Stake recommendation. Provides a heuristic 0–100 skill score, a skill band,
/// a player index from counters, and a per-stake <c>ComputeLevelVerdict</c>.
/// SkillScore shifts the classic classification: the same winrate means a
/// stable win for a strong player and Avg/Variance for a weak one. It also
/// provides the BR ladder advice per NL (tier + shot/solid accent + SkillScore
/// signal + optional per-level VerdictCode) plus a final headline summary. The
/// score measures preflop-discipline adherence, not win rate. Deterministic
/// and pure.
/// </summary>
public static class BankrollAdvice
{
    /// <summary>NL ladder, lowest to highest, with stake in dollars.</summary>
    private static readonly (string Nl, int Stake)[] Ladder =
    {
        ("NL2", 2), ("NL5", 5), ("NL10", 10), ("NL25", 25), ("NL50", 50), ("NL100", 100),
    };

    /// <summary>
    /// Rounded weighted mean of the scored metrics (weight 1.4 for VPIP/PFR;
    /// 1.0 Gap/3Bet; 0.8 F3Bet; 0.9 CBet; 0.7 FCB; 0.6 WTSD), each scored
    /// 100→0 against the Format target with dead zone and decay tolerances.
    /// Null when no metric qualifies.
    /// </summary>
    public static int? ComputeSkillScore(HeroPct h)
    {
        FormatProfile profile = FormatProfiles.For(h.Format);
        List<(double w, double sc)> parts = new();
        void Add(double w, double? sc) { if (sc.HasValue) parts.Add((w, sc.Value)); }

        Add(1.4, Score(profile, "VPIP", h.Vpip));
        Add(1.4, Score(profile, "PFR", h.Pfr));
        Add(1.0, GapScore(profile, PreflopGap.Of(h.Vpip, h.Pfr)));
        Add(1.0, Score(profile, "THREE_BET", h.Bet3));
        Add(0.8, Score(profile, "FOLD_TO_THREE_BET", h.F3b));
        Add(0.9, Score(profile, "CBET_FLOP", h.Cbet));
        Add(0.7, Score(profile, "FOLD_TO_CBET_FLOP", h.Fcbet));
        Add(0.6, Score(profile, "WTSD", h.Wtsd));

        // With no qualifying metric there is no score, which avoids dividing by a zero weight sum.
        if (parts.Count == 0) return null;
        double wSum = 0, total = 0;
        foreach (var (w, sc) in parts) { wSum += w; total += w * sc; }
        // C# Math.Round defaults to banker's rounding (half-to-even); JS
        // Math.round is round-half-up — MidpointRounding.AwayFromZero is exact
        // for the non-negative weighted mean here (parity).
        return (int)System.Math.Round(total / wSum, System.MidpointRounding.AwayFromZero);
    }

    private static double? Score(FormatProfile profile, string code, int? value)
    {
        // A null profile or a code with no target drops the metric, so ComputeSkillScore averages
        // only over the metrics that qualify.
        if (value == null || profile?.TargetOf(code) is not HeroTarget t) return null;
        // The low and high tolerances are the widths of the band between the Ideal and Far edges,
        // so each side decays at its own rate.
        return Decay(value.Value, t.Ideal.Lo, t.Ideal.Hi, t.Ideal.Lo - t.Far.Lo, t.Far.Hi - t.Ideal.Hi);
    }

    private static double? GapScore(FormatProfile profile, int? gap)
    {
        if (gap == null || profile?.Gap is not GapRules g) return null;
        // The same tolerance applies on both sides: the width of the band from AggressiveUpTo to
        // PassiveFrom. The ideal gap range runs from IdealLo to AggressiveUpTo.
        double tol = g.PassiveFrom - g.AggressiveUpTo;
        return Decay(gap.Value, g.IdealLo, g.AggressiveUpTo, tol, tol);
    }

    private static double Decay(double v, double lo, double hi, double tolLow, double tolHigh)
    {
        if (v >= lo && v <= hi) return 100;
        double over = v < lo ? lo - v : v - hi;
        double tol = v < lo ? tolLow : tolHigh;
        // A zero or negative tolerance makes any value outside the ideal range score 0 instead of
        // dividing by zero. Otherwise the score falls linearly. For example, with ideal 20–25 and
        // far-low 15, tolLow is 5, so v=18 gives over=2 and 100 - 2/5*100 = 60. At v=15 or below
        // it clamps to 0.
        return tol <= 0 ? 0 : System.Math.Max(0, 100 - over / tol * 100);
    }

    /// <summary>
    /// SkillScore → playing-level key.
    /// </summary>
    /// <remarks>
    /// Returns the `bankroll.skill_band.*` MessageCatalog key, not a display
    /// label.
    /// </remarks>
    public static string SkillBand(int score)
    {
        if (score >= 85) return "bankroll.skill_band.excellent";
        if (score >= 70) return "bankroll.skill_band.good";
        if (score >= 50) return "bankroll.skill_band.medium";
        return "bankroll.skill_band.basic";
    }

    /// <summary>
    /// The index needs only hands and these percentages
    /// (`FormatCounters.Counters`), so it runs for every player. Format is
    /// carried (for the target model). Percentages round like the score:
    /// C# Math.Round defaults to banker's rounding (half-to-even); JS
    /// Math.round is round-half-up — MidpointRounding.AwayFromZero is exact
    /// for the non-negative rates here (parity).
    /// </summary>
    public static HeroPct HeroPctFromCounters(FormatCounters hero)
    {
        IReadOnlyDictionary<string, MetricCounter> c = hero.Counters;
        // A counter with zero opportunities yields null rather than a division by zero, so that
        // metric is left out of the score. For example, Num=7 and Opp=40 gives 17.5, which rounds
        // to 18.
        int? Pct(string code) =>
            c.TryGetValue(code, out MetricCounter mc) && mc.Opp > 0
                ? (int)System.Math.Round((double)mc.Num / mc.Opp * 100d, System.MidpointRounding.AwayFromZero)
                : (int?)null;
        // Hands is the VPIP opportunity count, or 0 when VPIP is absent. The per-level gate
        // compares this value to minHands.
        return new HeroPct(c.TryGetValue("VPIP", out MetricCounter vpip) ? vpip.Opp : 0, Pct("VPIP"), Pct("PFR"), Pct("THREE_BET"), Pct("FOLD_TO_THREE_BET"),
            Pct("CBET_FLOP"), Pct("FOLD_TO_CBET_FLOP"), Pct("WTSD")) { Format = hero.Format };
    }

    /// <summary>
    /// ComputeLevelVerdict: the hero's classification for ONE stake. The bb/100
    /// is a mathematical fact (it won or it lost); what the technical index adds
    /// is HOW STABLE that win is likely to be, derived from SkillScore bucket ×
    /// the fact's sign — high score + win = stable, weak score + win = more Avg/
    /// Variance, low score + loss = practice, strong score + loss = variance.
    /// Returns null when there is not enough data to classify.
    /// </summary>
    public static LevelVerdict ComputeLevelVerdict(double? winrate, int? skillScore, bool reliable)
    {
        // Unreliable samples, a missing winrate and NaN all yield no verdict. Callers store null
        // codes and notes.
        if (!reliable || winrate is not double wr || double.IsNaN(wr)) return null;
        string verdictCode;
        if (skillScore == null)
        {
            // With no index, the plain winrate thresholds apply: 3 and above, above -3, above -10,
            // otherwise dominated.
            verdictCode = wr >= 3 ? "bankroll.verdict.beat"
                        : wr > -3 ? "bankroll.verdict.survive"
                        : wr > -10 ? "bankroll.verdict.beaten"
                        : "bankroll.verdict.dominated";
        }
        else
        {
            // The winrate buckets use the same 3 and -3 thresholds as the no-index branch. Exactly
            // 3 counts as pos, and exactly -3 counts as neg.
            string ws = wr >= 3 ? "pos" : wr > -3 ? "neutral" : "neg";
            // The score buckets match SkillBand's 70 and 50 cut-offs. SkillBand's 85 "excellent"
            // band falls into good here.
            string score = skillScore >= 70 ? "good" : skillScore >= 50 ? "mid" : "low";
            verdictCode = (ws, score) switch
            {
                ("pos", "good") => wr >= 10 ? "bankroll.verdict.dominate" : "bankroll.verdict.beat",
                ("pos", "mid") => "bankroll.verdict.beat",
                ("pos", "low") => "bankroll.verdict.beat_unstable",
                ("neutral", "good") => "bankroll.verdict.can_move_up",
                ("neutral", "mid") => "bankroll.verdict.survive",
                ("neutral", "low") => "bankroll.verdict.basics_to_review",
                ("neg", "good") => "bankroll.verdict.likely_variance",
                ("neg", "mid") => "bankroll.verdict.beaten",
                _ => "bankroll.verdict.dominated",
            };
        }

        // Rounds to one decimal, half away from zero, and drops a trailing ".0". For example, 2.45
        // becomes "2.5" and 3.0 becomes "3". Invariant culture keeps the decimal point independent
        // of locale.
        string wrStr = (System.Math.Round(wr * 10, System.MidpointRounding.AwayFromZero) / 10).ToString("0.#", CultureInfo.InvariantCulture);
        // Only non-negative values get an explicit "+". Negative values already carry "-".
        string wrDisplay = (wr >= 0 ? "+" : "") + wrStr;
        LocalizedText note;
        if (skillScore == null)
        {
            note = new("bankroll.verdict_note.no_index", wrDisplay);
        }
        else
        {
            string score = skillScore >= 70 ? "good" : skillScore >= 50 ? "mid" : "low";
            string ws = wr >= 3 ? "pos" : wr > -3 ? "neutral" : "neg";
            note = new((score, ws) switch
            {
                ("good", "pos") => "bankroll.verdict_note.good_pos",
                ("good", "neutral") => "bankroll.verdict_note.good_neutral",
                ("good", _) => "bankroll.verdict_note.good_neg",
                ("mid", "pos") => "bankroll.verdict_note.mid_pos",
                ("mid", "neutral") => "bankroll.verdict_note.mid_neutral",
                ("mid", _) => "bankroll.verdict_note.mid_neg",
                ("low", "pos") => "bankroll.verdict_note.low_pos",
                ("low", "neutral") => "bankroll.verdict_note.low_neutral",
                _ => "bankroll.verdict_note.low_neg",
            }, skillScore.Value, wrDisplay);
        }

        return new LevelVerdict(verdictCode, note);
    }

    /// <summary>
    /// ComputeBankrollAdvice — bankroll SNAPSHOT advice: per NL the initial
    /// count (how many buy-ins a BR represents) with two accents
    /// (regular = enough bankroll / shot = sufficient for shots) and the
    /// SkillScore signal, plus a headline summary with a next step.
    /// </summary>
    public static BankrollAdviceResult ComputeBankrollAdvice(BankrollAdviceInput input)
    {
        Brm brm = input.Brm;
        int minHands = input.MinHands;
        IReadOnlyDictionary<string, HeroPct> heroByNl = input.HeroByNl;

        int? skillScore = ComputeSkillScore(input.Hero);
        string skillBand = skillScore == null ? null : SkillBand(skillScore.Value);
        // A Format without a target profile => verdicts are null for every row.
        HandFormat format = input.Hero.Format;
        // A null Format counts as having a format. Only a non-null Format with no profile
        // suppresses verdicts and the per-level index summary.
        bool noFormat = format != null && FormatProfiles.For(format) == null;
        Dictionary<string, StakeRow> byNl = new(System.StringComparer.Ordinal);
        foreach (StakeRow s in input.Stakes)
            if (s != null && !string.IsNullOrEmpty(s.Nl)) byNl[s.Nl] = s;

        List<AdviceRow> rows = new(Ladder.Length);
        foreach ((string nl, int stake) in Ladder)
        {
            _ = byNl.TryGetValue(nl, out StakeRow hit);
            // Ladder stakes with no data become empty rows, so every rung always produces an
            // AdviceRow.
            StakeRow row = hit ?? new StakeRow(Nl: nl, Hands: 0, NetCents: 0);
            int hands = row.Hands;
            long net = row.NetCents;
            // A buy-in is the stake in dollars times 100 cents, and integer division truncates.
            // For example, a 50000-cent bankroll at NL25 gives 50000/2500 = 20.
            int initialCount = (int)(input.BankrollCents / (stake * 100L));

            bool reliable = hands >= minHands;
            // For NLx the big blind is x cents, so net/stake is the result in big blinds. For
            // example, at NL10 with +500 cents over 1000 hands, that is 50 bb / 1000 * 100 = 5
            // bb/100. Zero hands gives null.
            double? winrate = hands > 0 ? (net / (double)stake) / hands * 100 : null;
            // Winning requires a reliable sample and a strictly positive winrate, so a winrate of
            // exactly 0 is not winning.
            bool winning = reliable && winrate is double wr && wr > 0;

            // Bands are checked from the top down. Regular takes precedence over shot, and any
            // count of at least one buy-in is at least "low".
            string band = initialCount >= brm.Regular ? "regular" : initialCount >= brm.Shot ? "shot" : initialCount > 0 ? "low" : "none";
            // Lowest rung is the entry point: recommended whenever the BR fits
            // at all (even with no hand history yet — nothing to lose).
            bool isLowestRung = nl == Ladder[0].Nl;

            LocalizedText adviceKey;
            if (band == "none")
            {
                adviceKey = new("bankroll.advice.none");
            }
            else if (isLowestRung && (band == "low" || band == "shot"))
            {
                adviceKey = new("bankroll.advice.lowest_rung", nl);
            }
            else if (band == "low")
            {
                // Tell apart "not enough BR at all" from "sufficient buy-ins at
                // the lowest stake but too thin for the shots threshold".
                adviceKey = new(initialCount < brm.Drop ? "bankroll.advice.insufficient" : "bankroll.advice.at_limit");
            }
            else if (band == "shot")
            {
                adviceKey = new("bankroll.advice.shot_only");
            }
            else
            {
                // In the regular band the advice depends on the sample: winning means play, a
                // reliable but non-winning sample means work on winrate, and otherwise more hands
                // are needed.
                adviceKey = new(winning ? "bankroll.advice.play_regular" : reliable ? "bankroll.advice.work_winrate" : "bankroll.advice.need_hands");
            }

            // Per-level index + level verdict.
            int? rowSkillScore = null;
            string skillBandCode = null;
            // The per-level index is computed only when that level has at least minHands hands.
            // Otherwise it stays null and the verdict falls back to the no-index wording.
            if (heroByNl != null && heroByNl.TryGetValue(nl, out HeroPct hp) && hp.Hands >= minHands)
            {
                rowSkillScore = ComputeSkillScore(hp);
                skillBandCode = rowSkillScore is int bs ? SkillBand(bs) : null;
            }
            // The verdict still uses the row's reliable flag, which is based on StakeRow hands,
            // not on the per-level HeroPct hands.
            LevelVerdict verdict = noFormat ? null : ComputeLevelVerdict(winrate, rowSkillScore, reliable);

            rows.Add(new AdviceRow(
                Nl: nl,
                Buyin: stake,
                BiAvail: initialCount,
                Hands: hands,
                Winrate: winrate is double w ? System.Math.Round(w * 10, System.MidpointRounding.AwayFromZero) / 10 : null,
                Reliable: reliable,
                Winning: winning,
                BandBR: band,
                Advice: adviceKey,
                SkillScore: rowSkillScore,
                SkillBandCode: skillBandCode,
                VerdictCode: verdict?.VerdictCode,
                VerdictNote: verdict?.Note));
        }

        // Because the rows follow the ladder order, topWinning ends up as the highest winning rung
        // and topRegular as the highest rung in the regular band.
        AdviceRow topWinning = null, topRegular = null;
        foreach (AdviceRow r in rows)
        {
            if (r.Winning) topWinning = r;
            if (r.BandBR == "regular") topRegular = r;
        }
        List<LocalizedText> parts = new();
        if (topWinning != null)
        {
            // Actionable headline: a clear next step (regular at this stake, or
            // accumulate toward the next one up and work the weak fundamentals).
            AdviceRow row = topWinning;
            // The headline branches on the bankroll band of the highest winning rung.
            if (row.BandBR == "regular")
            {
                parts.Add(new("bankroll.summary.play_fixed", row.Nl));
                // At the top rung there is no next level, so no progression part is added.
                AdviceRow next = NextLevel(row, rows);
                if (next != null && Effective(row, skillScore, skillBand) is { } eff)
                {
                    // Below 50 the advice is to stay, from 70 up it is to move up according to the
                    // next rung's band, and from 50 to 69 it is to consolidate.
                    if (eff.Score < 50)
                    {
                        // Level review comes first when the index is weak.
                        parts.Add(new(eff.ForLevel
                            ? "bankroll.summary.stay_here.for_level"
                            : "bankroll.summary.stay_here.global",
                            row.Nl, eff.Score, new LocalizedText(eff.Code), eff.Tag, next.Nl));
                    }
                    else if (eff.Score >= 70)
                    {
                        if (next.BandBR == "regular")
                            parts.Add(new("bankroll.summary.move_up_stable", next.Nl));
                        else if (next.BandBR == "shot")
                            parts.Add(new("bankroll.summary.try_shots", next.Nl));
                        else
                            parts.Add(new("bankroll.summary.accumulate", next.Nl));
                    }
                    else
                    {
                        parts.Add(new(eff.ForLevel
                                ? "bankroll.summary.consolidate.for_level"
                                : "bankroll.summary.consolidate.global",
                            next.Nl,
                            eff.Score,
                            eff.Tag));
                    }
                }
            }
            else if (row.BandBR == "shot")
            {
                // The shot-stake amount is brm.Regular times the row's Buyin times 100, passed to
                // Money.Of with the input currency.
                string shotStake = MoneyText.Whole(Money.Of(brm.Regular * row.Buyin * 100L, input.Currency));
                parts.Add(new("bankroll.summary.winning_shot_only", row.Nl, brm.Regular, shotStake));
                if (topRegular != null)
                {
                    parts.Add(new("bankroll.summary.stable_stake", topRegular.Nl, row.Nl));
                }
                // The fundamentals part appears only when the effective index is below 50. Without
                // any index it is skipped.
                if (Effective(row, skillScore, skillBand) is { } eff && eff.Score < 50)
                    parts.Add(new(eff.ForLevel
                        ? "bankroll.summary.work_fundamentals.for_level"
                        : "bankroll.summary.work_fundamentals.global",
                        eff.Score, new LocalizedText(eff.Code), eff.Tag));
            }
            else
            {
                parts.Add(new("bankroll.summary.winning_low_bankroll", row.Nl));
            }
        }
        else
        {
            if (topRegular != null)
            {
                // Bankroll exists for a regular stake, but no rung is winning yet.
                parts.Add(new("bankroll.summary.not_winning_yet", topRegular.Nl, minHands));
            }
            else
            {
                // With neither a winning rung nor a regular band, the fallback always points to
                // the lowest rung.
                parts.Add(new("bankroll.summary.low_bankroll", rows[0].Nl));
            }
            // With per-level data the summary lists each scored level, or says no level reached
            // minHands. Otherwise it uses the global index, if one exists.
            if (heroByNl != null && !noFormat)
            {
                List<LocalizedText> scored = new();
                foreach (AdviceRow r in rows)
                    if (r.SkillScore is int v)
                        scored.Add(new("bankroll.summary.index_item", r.Nl, v, new LocalizedText(r.SkillBandCode)));
                if (scored.Count > 0)
                    parts.Add(new("bankroll.summary.index_per_level", new LocalizedJoin(scored, ", ")));
                else
                    parts.Add(new("bankroll.summary.index_none", minHands));
            }
            else if (skillScore is int sc)
            {
                parts.Add(new("bankroll.summary.index_global", sc, new LocalizedText(skillBand)));
            }
        }

        // The level's own index when present, otherwise the global one.
        (int Score, string Code, string Tag, bool ForLevel)? Effective(AdviceRow row, int? gss, string gband)
        {
            // The level's own index takes precedence and carries its NL as the tag. The global
            // fallback uses an empty tag, and ForLevel selects the wording.
            if (row.SkillScore is int rs) return (rs, row.SkillBandCode, row.Nl, true);
            if (gss is int gs) return (gs, gband, "", false);
            return null;
        }
        static AdviceRow NextLevel(AdviceRow row, List<AdviceRow> levels)
        {
            for (int i = 0; i < levels.Count; i++)
            {
                // NL values are unique on the ladder, so the first match is the row itself.
                if (levels[i].Nl != row.Nl) continue;
                return i + 1 < levels.Count ? levels[i + 1] : null;
            }
            return null;
        }

        return new BankrollAdviceResult(
            SkillScore: skillScore,
            SkillBandCode: skillBand,
            Rows: rows,
            Summary: parts);
    }
}
