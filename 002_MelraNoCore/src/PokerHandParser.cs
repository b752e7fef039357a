/*
 * Source-generated regexes find Italian hand-description words: second-person or hero words,
 * third-person or villain words, board terms and card-arrival verbs.
 */
using System.Text.RegularExpressions;

namespace MelraNo.Core;

public static partial class PokerHandParser
{
    /// <summary>
    /// No IgnoreCase option is set, so capitalized words such as "Hai" don't match.
    /// </summary>
    [GeneratedRegex(@"\b(hai|avevi|hero|tuo|tua|tuoi|tue|tieni|chiudi|completi|resti|rimani|eri|ti|te)\b")]
    internal static partial Regex YouPronounRegex();

    [GeneratedRegex(@"\b(villain|avversari\w*|suo|sua|suoi|sue|lui|lei|egli|ha|aveva|avra)\b")]
    internal static partial Regex ThirdPersonPronounRegex();

    [GeneratedRegex(@"\b(board|tavola|tavolo|runout|texture|banco|present\w*)\b")]
    internal static partial Regex BoardTermRegex();

    /// <summary>
    /// chiu[ds]\w* matches both "chiude" and "chiusa".
    /// </summary>
    [GeneratedRegex(@"\b(arriva\w*|scende|cade|esce|chiu[ds]\w*|completa|si presenta)\b")]
    internal static partial Regex ActionVerbRegex();
}
