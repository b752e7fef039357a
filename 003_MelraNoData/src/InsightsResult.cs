/*
 * Insight output records: an item pairs a code with arguments, and the result groups leak and
 * strength items with localized tips.
 */
using System.Collections.Generic;
using MelraNo.Core.Localization;

namespace MelraNo.Data;

public sealed record InsightItem(string Code, IReadOnlyList<object?> Args)
{
    public InsightItem(string code) : this(code, []) { }

    /// <summary>
    /// Same suffixes AllKeys appends, so each item's keys match that list.
    /// </summary>
    public string HeadlineKey => Code + ".headline";

    public string DetailKey => Code + ".detail";
}

public sealed record InsightsResult(
    IReadOnlyList<InsightItem> Leaks,
    IReadOnlyList<InsightItem> Strengths,
    IReadOnlyList<LocalizedText> Tips);
