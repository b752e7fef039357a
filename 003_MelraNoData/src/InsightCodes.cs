/*
 * Codes for leak, strength and tip insights, plus lists that enumerate them. Leak and strength
 * codes are prefixes: AllKeys appends ".headline" and ".detail" to each, the same suffixes
 * InsightItem uses for HeadlineKey and DetailKey. Tip codes are full keys used as they stand. Each
 * list method builds a new list on every call.
 */
using System.Collections.Generic;

namespace MelraNo.Data;

public static class InsightCodes
{
    /// <summary>
    /// Eighteen leak codes: a direction for each stat, plus three position-loss codes.
    /// </summary>
    public const string LeakVpipTight = "analysis.leak.vpip.tight";
    public const string LeakVpipLoose = "analysis.leak.vpip.loose";
    public const string LeakPfrPassive = "analysis.leak.pfr.passive";
    public const string LeakPfrHigh = "analysis.leak.pfr.high";
    public const string LeakPfrLoosePassive = "analysis.leak.pfr.loose_passive";
    public const string LeakBet3Low = "analysis.leak.bet3.low";
    public const string LeakBet3High = "analysis.leak.bet3.high";
    public const string LeakF3bHigh = "analysis.leak.f3b.high";
    public const string LeakF3bLow = "analysis.leak.f3b.low";
    public const string LeakCbetHigh = "analysis.leak.cbet.high";
    public const string LeakCbetLow = "analysis.leak.cbet.low";
    public const string LeakFcbetHigh = "analysis.leak.fcbet.high";
    public const string LeakFcbetLow = "analysis.leak.fcbet.low";
    public const string LeakWtsdHigh = "analysis.leak.wtsd.high";
    public const string LeakWtsdLow = "analysis.leak.wtsd.low";
    public const string LeakPosBtnLoss = "analysis.leak.pos.btn_loss";
    public const string LeakPosBlindLoss = "analysis.leak.pos.blind_loss";
    public const string LeakPosCoLoss = "analysis.leak.pos.co_loss";
    /// <summary>
    /// Eight strength codes; these join the leaks in FindingPrefixes.
    /// </summary>
    public const string StrengthVpipOk = "analysis.strength.vpip.ok";
    public const string StrengthPfrAggressive = "analysis.strength.pfr.aggressive";
    public const string StrengthBet3Ok = "analysis.strength.bet3.ok";
    public const string StrengthF3bOk = "analysis.strength.f3b.ok";
    public const string StrengthCbetOk = "analysis.strength.cbet.ok";
    public const string StrengthFcbetOk = "analysis.strength.fcbet.ok";
    public const string StrengthWtsdOk = "analysis.strength.wtsd.ok";
    public const string StrengthPosGain = "analysis.strength.pos.gain";

    /// <summary>
    /// Nineteen tip codes, taken whole with no suffix, unlike the finding codes above.
    /// </summary>
    public const string TipF3bHigh = "analysis.tip.f3b_high";
    public const string TipVpipTight = "analysis.tip.vpip_tight";
    public const string TipPfrPassive = "analysis.tip.pfr_passive";
    public const string TipPfrHigh = "analysis.tip.pfr_high";
    public const string TipWtsdHigh = "analysis.tip.wtsd_high";
    public const string TipWtsdLow = "analysis.tip.wtsd_low";
    public const string TipCbetHigh = "analysis.tip.cbet_high";
    public const string TipFcbetHigh = "analysis.tip.fcbet_high";
    public const string TipPosBtn = "analysis.tip.pos_btn";
    public const string TipVpipLoose = "analysis.tip.vpip_loose";
    public const string TipPfrLoosePassive = "analysis.tip.pfr_loose_passive";
    public const string TipBet3Low = "analysis.tip.bet3_low";
    public const string TipBet3High = "analysis.tip.bet3_high";
    public const string TipF3bLow = "analysis.tip.f3b_low";
    public const string TipCbetLow = "analysis.tip.cbet_low";
    public const string TipFcbetLow = "analysis.tip.fcbet_low";
    public const string TipPosOther = "analysis.tip.pos_other";
    public const string TipSolidProfile = "analysis.tip.solid_profile";
    public const string TipMoreHands = "analysis.tip.more_hands";

    /// <summary>
    /// All 26 leak and strength codes in declaration order, and AllKeys derives its finding keys
    /// only from this list, so a new finding constant must also be listed here.
    /// </summary>
    public static IReadOnlyList<string> FindingPrefixes()
    {
        return
        [
            LeakVpipTight,
            LeakVpipLoose,
            LeakPfrPassive,
            LeakPfrHigh,
            LeakPfrLoosePassive,
            LeakBet3Low,
            LeakBet3High,
            LeakF3bHigh,
            LeakF3bLow,
            LeakCbetHigh,
            LeakCbetLow,
            LeakFcbetHigh,
            LeakFcbetLow,
            LeakWtsdHigh,
            LeakWtsdLow,
            LeakPosBtnLoss,
            LeakPosBlindLoss,
            LeakPosCoLoss,
            StrengthVpipOk,
            StrengthPfrAggressive,
            StrengthBet3Ok,
            StrengthF3bOk,
            StrengthCbetOk,
            StrengthFcbetOk,
            StrengthWtsdOk,
            StrengthPosGain,
        ];
    }

    /// <summary>
    /// All 19 tip codes, listed in their own order rather than declaration order; the two WTSD tips
    /// come after the Fcbet low tip.
    /// </summary>
    public static IReadOnlyList<string> TipKeys()
    {
        return
        [
            TipF3bHigh,
            TipVpipTight,
            TipPfrPassive,
            TipPfrHigh,
            TipCbetHigh,
            TipFcbetHigh,
            TipPosBtn,
            TipVpipLoose,
            TipPfrLoosePassive,
            TipBet3Low,
            TipBet3High,
            TipF3bLow,
            TipCbetLow,
            TipFcbetLow,
            TipWtsdHigh,
            TipWtsdLow,
            TipPosOther,
            TipSolidProfile,
            TipMoreHands,
        ];
    }

    /// <summary>
    /// Each finding code contributes its headline key and then its detail key, followed by the
    /// tips, for 26 × 2 + 19 = 71 keys. For example, "analysis.leak.vpip.tight" yields
    /// "analysis.leak.vpip.tight.headline" and "analysis.leak.vpip.tight.detail".
    /// </summary>
    public static IReadOnlyList<string> AllKeys()
    {
        var keys = new List<string>();
        foreach (var prefix in FindingPrefixes())
        {
            keys.Add(prefix + ".headline");
            keys.Add(prefix + ".detail");
        }
        keys.AddRange(TipKeys());
        return keys;
    }
}
