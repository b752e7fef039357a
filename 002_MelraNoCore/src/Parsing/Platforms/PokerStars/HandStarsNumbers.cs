/*
 * Parses amount text by removing comma separators and reading an invariant-culture decimal.
 */
using System.Globalization;

namespace MelraNo.Core.Parsing.Platforms.PokerStars;

internal static class HandStarsNumbers
{
    internal static decimal ParseAmt(string s) => decimal.Parse(s.Replace(",", ""), NumberStyles.AllowDecimalPoint, CultureInfo.InvariantCulture);
}
