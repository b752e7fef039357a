using System.Text.RegularExpressions;

namespace MelraNo.Core.Parser;

/// <summary>
/// Compiled regex workhorses.
/// </summary>
public static partial class Regexes
{
    // ---------- Phrasing -------------------------------------------------
    // Hypothetical / conditional wording ("se avesse", "potrebbe", a "se"
    // followed within four words by a subjunctive ending).
    [GeneratedRegex(@"se avesse|se fosse|se avessi|se arriva|se cala|se esce|avresti|potresti|potevi|potrebbe|sarebbe|avrebbe|in teoria|immagina|avrei|andrebbe|valuta un|puoi anche|alternativa|\bse\b(?:\s+\S+){1,4}(?:asse|esse|isse|assero|essero|issero)\b")]
    public static partial Regex ConditionalPhraseRegex();

    // ---------- Cards ----------------------------------------------------
    // Rank + suit tokens, three to five in a row. "10" is tried before the
    // bare rank.
    [GeneratedRegex(@"(?:(?:10|[2-9akqjt])[♠♥♦♣][ ,\-]{0,2}){3,5}")]
    public static partial Regex CardSequenceRegex();

    [GeneratedRegex(@"(?:10|[2-9akqjt])[♠♥♦♣]")]
    public static partial Regex SuitedCardRegex();

    // A run of card-rank glyphs (e.g. "6tak4") on its own.
    [GeneratedRegex(@"\b[2-9akqjt]{3,5}\b")]
    internal static partial Regex CardRankRunRegex();

    // ---------- Streets --------------------------------------------------
    // A line opening with a flop/turn/river marker, with any list or
    // heading decoration in front and a colon or bracket after.
    [GeneratedRegex(@"^[\s\-*+>#]*\**\s*(?:flop|turn|river)\**\s*[:(\[]*\s*")]
    public static partial Regex StreetMarkerRegex();
}
