using System.Text.RegularExpressions;

namespace MelraNo.Core.Ai;

/// <summary>The jargon an AI analysis may use, each term with a gloss in the catalog (<c>jargon.{code}</c>).</summary>
public static class JargonGlossary
{
    public static readonly IReadOnlyList<JargonTerm> Terms =
    [
        Term("cbet", @"c-?bet"),
        Term("three_bet", @"3-?bet"),
        Term("four_bet", @"4-?bet"),
        Term("check_raise", @"check[- ]raise"),
        Term("donk", @"donk(?:[- ]bet)?"),
        Term("barrel", @"barrel"),
        Term("overbet", @"overbet"),
        Term("squeeze", @"squeeze"),
        Term("spr", @"SPR"),
        Term("equity", @"equity"),
        Term("range", @"range"),
        Term("nuts", @"nuts"),
        Term("gutshot", @"gutshot"),
        Term("value_bet", @"value[- ]bet"),
        Term("bluff_catcher", @"bluff[- ]catcher"),
    ];

    /// <summary>The terms that occur in <paramref name="text"/>, each once, in glossary order.</summary>
    public static IEnumerable<JargonTerm> Detect(string? text) =>
        string.IsNullOrEmpty(text) ? [] : Terms.Where(t => PatternOf(t).IsMatch(text));

    /// <summary>The whole-word, case-insensitive match of a term.</summary>
    public static Regex PatternOf(JargonTerm term) =>
        new($@"(?<![\w-]){term.Pattern}(?![\w-])", RegexOptions.IgnoreCase | RegexOptions.CultureInvariant);

    private static JargonTerm Term(string code, string pattern) => new(code, "jargon." + code, pattern);
}
