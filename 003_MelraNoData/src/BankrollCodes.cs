/*
 * Defines the fixed string codes that stand in for prose in the bankroll advice output. They are
 * grouped as skill bands, verdicts, verdict notes, per-NL advice lines and summary paragraphs, and
 * each starts with "bankroll." followed by a dotted group name. Verdicts returns the nine verdict
 * codes, and AllKeys builds a fresh list of all fifty codes by joining the groups in declaration
 * order, using Verdicts for the verdict block. Both lists are written out by hand, so a new
 * constant is only covered by AllKeys once it is also added there.
 */
namespace MelraNo.Data;

/// Machine-facing codes for the bankroll-management output (the bankroll
/// counterpart of <see cref="SkillCodes"/>). Stable ASCII IDs that the
/// localization catalogs map to display text.
public static class BankrollCodes
{
    // ---- Skill band (the 4-band scale).
    public const string BandExcellent = "bankroll.skill_band.excellent";
    /// <summary>
    /// The four band codes run from excellent down to basic, and AllKeys starts with exactly these
    /// four in this order.
    /// </summary>
    public const string BandGood = "bankroll.skill_band.good";
    public const string BandMedium = "bankroll.skill_band.medium";
    public const string BandBasic = "bankroll.skill_band.basic";

    // ---- Verdicts.
    public const string VerdictDominate = "bankroll.verdict.dominate";
    /// <summary>
    /// Any verdict added here must also go into Verdicts(), which feeds AllKeys, or coverage tests
    /// built on those lists will not see it.
    /// </summary>
    public const string VerdictBeat = "bankroll.verdict.beat";
    public const string VerdictBeatUnstable = "bankroll.verdict.beat_unstable";
    public const string VerdictCanMoveUp = "bankroll.verdict.can_move_up";
    public const string VerdictSurvive = "bankroll.verdict.survive";
    public const string VerdictBasicsToReview = "bankroll.verdict.basics_to_review";
    public const string VerdictLikelyVariance = "bankroll.verdict.likely_variance";
    public const string VerdictBeaten = "bankroll.verdict.beaten";
    public const string VerdictDominated = "bankroll.verdict.dominated";

    // ---- Verdict notes.
    public const string NoteNoIndex = "bankroll.verdict_note.no_index";
    /// <summary>
    /// Apart from no_index, the note codes form a three-by-three grid: good, mid or low, each
    /// paired with a pos, neutral or neg suffix.
    /// </summary>
    public const string NoteGoodPos = "bankroll.verdict_note.good_pos";
    public const string NoteGoodNeutral = "bankroll.verdict_note.good_neutral";
    public const string NoteGoodNeg = "bankroll.verdict_note.good_neg";
    public const string NoteMidPos = "bankroll.verdict_note.mid_pos";
    public const string NoteMidNeutral = "bankroll.verdict_note.mid_neutral";
    public const string NoteMidNeg = "bankroll.verdict_note.mid_neg";
    public const string NoteLowPos = "bankroll.verdict_note.low_pos";
    public const string NoteLowNeutral = "bankroll.verdict_note.low_neutral";
    public const string NoteLowNeg = "bankroll.verdict_note.low_neg";

    // ---- Per-NL advice.
    public const string AdviceNone = "bankroll.advice.none";
    /// <summary>
    /// Eight per-NL advice codes, listed in AllKeys in this same order.
    /// </summary>
    public const string AdviceLowestRung = "bankroll.advice.lowest_rung";
    public const string AdviceInsufficient = "bankroll.advice.insufficient";
    public const string AdviceAtLimit = "bankroll.advice.at_limit";
    public const string AdviceShotOnly = "bankroll.advice.shot_only";
    public const string AdvicePlayRegular = "bankroll.advice.play_regular";
    public const string AdviceWorkWinrate = "bankroll.advice.work_winrate";
    public const string AdviceNeedHands = "bankroll.advice.need_hands";

    // ---- Bankroll summary paragraphs.
    public const string SummaryPlayFixed = "bankroll.summary.play_fixed";
    /// <summary>
    /// Three summary stems come in pairs with a .for_level and a .global variant: stay_here,
    /// consolidate and work_fundamentals.
    /// </summary>
    public const string SummaryStayHereForLevel = "bankroll.summary.stay_here.for_level";
    public const string SummaryStayHereGlobal = "bankroll.summary.stay_here.global";
    public const string SummaryMoveUpStable = "bankroll.summary.move_up_stable";
    public const string SummaryTryShots = "bankroll.summary.try_shots";
    public const string SummaryAccumulate = "bankroll.summary.accumulate";
    public const string SummaryConsolidateForLevel = "bankroll.summary.consolidate.for_level";
    public const string SummaryConsolidateGlobal = "bankroll.summary.consolidate.global";
    public const string SummaryWinningShotOnly = "bankroll.summary.winning_shot_only";
    public const string SummaryStableStake = "bankroll.summary.stable_stake";
    public const string SummaryWorkFundamentalsForLevel = "bankroll.summary.work_fundamentals.for_level";
    public const string SummaryWorkFundamentalsGlobal = "bankroll.summary.work_fundamentals.global";
    public const string SummaryWinningLowBankroll = "bankroll.summary.winning_low_bankroll";
    public const string SummaryNotWinningYet = "bankroll.summary.not_winning_yet";
    public const string SummaryLowBankroll = "bankroll.summary.low_bankroll";
    /// <summary>
    /// The last four summary codes share the summary.index stem and close out both the group and
    /// AllKeys.
    /// </summary>
    public const string SummaryIndexPerLevel = "bankroll.summary.index_per_level";
    public const string SummaryIndexItem = "bankroll.summary.index_item";
    public const string SummaryIndexNone = "bankroll.summary.index_none";
    public const string SummaryIndexGlobal = "bankroll.summary.index_global";

    /// The nine verdicts, for stable-view tests.
    public static IReadOnlyList<string> Verdicts() =>
    [
        VerdictDominate,
        VerdictBeat,
        VerdictBeatUnstable,
        VerdictCanMoveUp,
        VerdictSurvive,
        VerdictBasicsToReview,
        VerdictLikelyVariance,
        VerdictBeaten,
        VerdictDominated,
    ];

    /// Every code this module can emit, for i18n coverage tests.
    public static IReadOnlyList<string> AllKeys()
    {
        // Seeds the list with the four band codes, then appends 9 verdicts through Verdicts(), 10
        // notes, 8 advice codes and 19 summary codes, for 50 in all. No code appears twice, so the
        // count equals the number of distinct keys.
        List<string> all = [BandExcellent, BandGood, BandMedium, BandBasic];
        all.AddRange(Verdicts());
        all.Add(NoteNoIndex);
        all.Add(NoteGoodPos);
        all.Add(NoteGoodNeutral);
        all.Add(NoteGoodNeg);
        all.Add(NoteMidPos);
        all.Add(NoteMidNeutral);
        all.Add(NoteMidNeg);
        all.Add(NoteLowPos);
        all.Add(NoteLowNeutral);
        all.Add(NoteLowNeg);
        all.Add(AdviceNone);
        all.Add(AdviceLowestRung);
        all.Add(AdviceInsufficient);
        all.Add(AdviceAtLimit);
        all.Add(AdviceShotOnly);
        all.Add(AdvicePlayRegular);
        all.Add(AdviceWorkWinrate);
        all.Add(AdviceNeedHands);
        // Summary block: nineteen codes, including each .for_level and .global pair.
        all.Add(SummaryPlayFixed);
        all.Add(SummaryStayHereForLevel);
        all.Add(SummaryStayHereGlobal);
        all.Add(SummaryMoveUpStable);
        all.Add(SummaryTryShots);
        all.Add(SummaryAccumulate);
        all.Add(SummaryConsolidateForLevel);
        all.Add(SummaryConsolidateGlobal);
        all.Add(SummaryWinningShotOnly);
        all.Add(SummaryStableStake);
        all.Add(SummaryWorkFundamentalsForLevel);
        all.Add(SummaryWorkFundamentalsGlobal);
        all.Add(SummaryWinningLowBankroll);
        all.Add(SummaryNotWinningYet);
        all.Add(SummaryLowBankroll);
        all.Add(SummaryIndexPerLevel);
        all.Add(SummaryIndexItem);
        all.Add(SummaryIndexNone);
        all.Add(SummaryIndexGlobal);
        // The spread copies the working list into a new collection, so each call returns its own
        // result and callers get no reference to the list built here.
        return [.. all];
    }
}
