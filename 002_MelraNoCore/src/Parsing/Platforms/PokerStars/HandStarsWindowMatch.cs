/*
 * Recognizes a PokerStars or Sisal table window from its process name and title, and returns a
 * table reference named after the table in the title.
 */
using System.Text.RegularExpressions;

namespace MelraNo.Core.Parsing.Platforms.PokerStars;

internal static partial class HandStarsWindowMatch
{
    internal static TableRef? Match(WindowInfo window)
    {
        if (!LooksLikeStarsClient(window.ProcessName)) return null;

        var m = TitleRe().Match(window.Title);
        if (!m.Success) return null;

        // Anything up to the last ']' is dropped, so '[X] Table 1 - €0.01/€0.02' yields 'Table 1';
        // an empty name returns null.
        var name = m.Groups[1].Value.Trim();
        var bracket = name.LastIndexOf(']');
        if (bracket >= 0) name = name[(bracket + 1)..].Trim();
        return name.Length > 0 ? new TableRef("pokerstars.it", name) : null;
    }

    private static bool LooksLikeStarsClient(string processName)
        => processName.Contains("stars", StringComparison.OrdinalIgnoreCase) ||
           processName.Contains("sisal", StringComparison.OrdinalIgnoreCase);

    [GeneratedRegex(@"^(.+?) - .*[€$]\s?\d+(?:[.,]\d+)?\s?/\s?[€$]\s?\d+(?:[.,]\d+)?")]
    private static partial Regex TitleRe();
}
