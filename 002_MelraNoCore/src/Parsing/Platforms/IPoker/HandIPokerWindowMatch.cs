using System.Text.RegularExpressions;

namespace MelraNo.Core.Parsing.Platforms.IPoker;

/// <summary>Titolo finestra .NET Web Tables Ipoker: <c>{table} {gameId} | LIMIT | SB / BB | players</c>, es. <c>Ween II 1260147795 | NL TEXAS HOLDEM | 0,02 / 0,05 | 8</c>.</summary>
internal static class HandIPokerWindowMatch
{
    /// <summary>
    /// Group 1 is the table name and group 2 a game id of at least six digits. After the limit
    /// field, up to four non-digit chars before each blind allow a currency sign. Only the prefix
    /// up to the big blind must match.
    /// </summary>
    private static readonly Regex TitleRe = new(
        @"^(.+?)\s+(\d{6,})\s*\|[^|]*\|\s*[^\d/|]{0,4}\s*\d+(?:[.,]\d+)?\s*/\s*[^\d/|]{0,4}\s*\d+(?:[.,]\d+)?",
        RegexOptions.Compiled);
    internal static TableRef? Match(WindowInfo window)
    {
        var m = TitleRe.Match(window.Title);
        if (!m.Success) return null;
        var name = m.Groups[1].Value.Trim();
        var gameId = m.Groups[2].Value;
        if (name.Length == 0) return null;
        // The key joins name and id with one space, so two windows with the same name but
        // different ids map to different tables.
        return new TableRef(ParserIPoker.PlatformCode, HandIPokerBuilder.TableKey(name + " " + gameId));
    }
}
