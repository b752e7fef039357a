/*
 * Note codes for hero profile and reliability results, as used by HeroGrading. All lists every
 * constant: five profile codes and five reliability codes, in declaration order.
 */
using System.Collections.Generic;

namespace MelraNo.Data;

public static class HeroGradingCodes
{
    public const string ProfileNoData = "analysis.profile.note.no_data";
    public const string ProfileNit = "analysis.profile.note.nit";
    public const string ProfileManiac = "analysis.profile.note.maniac";
    public const string ProfileTagSolid = "analysis.profile.note.tag_solid";
    public const string ProfileTagOk = "analysis.profile.note.tag_ok";

    public const string ReliabilityNone = "analysis.reliability.none";
    public const string ReliabilityFull = "analysis.reliability.full";
    public const string ReliabilityMid = "analysis.reliability.mid";
    public const string ReliabilityLow = "analysis.reliability.low";
    public const string ReliabilityInsufficient = "analysis.reliability.insufficient";

    /// <summary>
    /// A new list is built on each call, and a constant added above appears here only if it is also
    /// added to this list.
    /// </summary>
    public static IReadOnlyList<string> All()
    {
        return
        [
            ProfileNoData,
            ProfileNit,
            ProfileManiac,
            ProfileTagSolid,
            ProfileTagOk,
            ReliabilityNone,
            ReliabilityFull,
            ReliabilityMid,
            ReliabilityLow,
            ReliabilityInsufficient,
        ];
    }
}
