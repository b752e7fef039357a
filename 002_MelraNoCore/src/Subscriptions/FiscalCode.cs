namespace MelraNo.Core.Subscriptions;

/// <summary>
/// The Italian <c>codice fiscale</c>: pure value rules and the fixed constants that checkout
/// uses with Stripe. The check catches transcription errors only, so nothing downstream treats
/// an accepted code as proof of identity.
/// </summary>
public static class FiscalCode
{
    /// <summary>
    /// The Stripe tax-id type that an accepted code is sent under.
    /// </summary>
    public const string StripeTaxIdType = "it_cf";

    /// <summary>The Stripe customer marker showing that a customer supplied a fiscal code.</summary>
    public const string CustomerMarkerKey = "cf";

    public const string CustomerMarkerValue = "1";
    public const string Italy = "IT";

    /// <summary>
    /// The Radar rule condition. It blocks an Italian billing address whose customer lacks the
    /// marker. It is kept verbatim as one string.
    /// </summary>
    public const string RadarBlockCondition =
        ":billing_address_country: = 'IT' and is_missing(::customer:cf::)";

    // Digit positions that omocodia may replace with a letter. The letters stand for the
    // digits 0-9 in order.
    private static readonly int[] OmocodePositions = [6, 7, 9, 10, 12, 13, 14];
    private const string OmocodeLetters = "LMNPQRSTUV";

    // Month letters: January A, February B, March C, April D, May E, June H, July L, August M,
    // September P, October R, November S, December T.
    private const string MonthLetters = "ABCDEHLMPRST";

    // The value of a character at an odd (1-indexed) position, indexed by the character's value.
    private static readonly int[] OddValues =
    [
        1, 0, 5, 7, 9, 13, 15, 17, 19, 21, // 0-9 and A-J
        2, 4, 18, 20, 11, 3, 6, 8, 12, 14, 16, 10, 22, 25, 24, 23 // K-Z
    ];

    /// <summary>
    /// Removes all whitespace and converts the rest to upper case. An empty result becomes null.
    /// </summary>
    public static string? Normalize(string? raw)
    {
        if (raw is null)
        {
            return null;
        }
        // All whitespace is removed, including inner spaces, so "RSS MRA ..." and "RSSMRA..."
        // normalize alike.
        var normalized = new string(raw.Where(c => !char.IsWhiteSpace(c)).ToArray()).ToUpperInvariant();
        return normalized.Length == 0 ? null : normalized;
    }

    /// <summary>
    /// Checks the sixteen-character shape and the check character. This is transcription
    /// validation and nothing more.
    /// </summary>
    public static bool IsValid(string? code)
    {
        // Lowercase input fails the letter checks below, so callers pass the code through
        // Normalize first.
        if (code is null || code.Length != 16)
        {
            return false;
        }

        // Surname + name: six letters.
        for (var i = 0; i < 6; i++)
        {
            if (!char.IsAsciiLetterUpper(code[i]))
            {
                return false;
            }
        }
        // Month of birth.
        if (MonthLetters.IndexOf(code[8]) < 0)
        {
            return false;
        }
        // Cadastral letter and check character. Each omocode letter is then folded back to its
        // digit, ready for the day check below.
        if (!char.IsAsciiLetterUpper(code[11]) || !char.IsAsciiLetterUpper(code[15]))
        {
            return false;
        }
        var values = new char[OmocodePositions.Length];
        var seenDigit = false;
        // The scan runs right to left. A letter is rejected once a digit has been seen to its
        // right, so substitutions must fill the positions from the rightmost one leftward.
        for (var j = OmocodePositions.Length - 1; j >= 0; j--)
        {
            var c = code[OmocodePositions[j]];
            if (char.IsAsciiDigit(c))
            {
                values[j] = c;
                seenDigit = true;
            }
            else
            {
                var digit = OmocodeLetters.IndexOf(c);
                if (digit < 0 || seenDigit)
                {
                    return false;
                }
                // Folded values are used only for the day check. The check character below is
                // still computed over the raw code.
                values[j] = (char)('0' + digit);
            }
        }

        // Day of birth: 01-31 for males, 41-71 for females; February never reaches 30 or 31.
        var day = (values[2] - '0') * 10 + (values[3] - '0');
        if (day > 40)
        {
            day -= 40;
        }
        // Days 32-40 and 72-99 fall through to this bound check and fail it.
        if (day < 1 || day > DaysIn(code[8]))
        {
            return false;
        }

        return code[15] == CheckCharacter(code);
    }

    /// <summary>For display: keeps the first six characters and the check character and hides the rest.</summary>
    public static string Mask(string code) =>
        code.Length == 16 ? code[..6] + new string('•', 9) + code[15] : new string('•', 16);

    /// <summary>
    /// February allows 29 because the year's century is not encoded, so leap years cannot be told
    /// apart.
    /// </summary>
    private static int DaysIn(char monthLetter) => monthLetter switch
    {
        'B' => 29,
        'D' or 'H' or 'P' or 'S' => 30,
        _ => 31
    };

    /// <summary>
    /// The standard check-character algorithm. It assumes <paramref name="code"/> already
    /// matches the shape above.
    /// </summary>
    private static char CheckCharacter(string code)
    {
        var sum = 0;
        for (var i = 0; i < 15; i++)
        {
            var c = code[i];
            // A letter and its same-rank digit share a value, for example A and 0, or B and 1.
            var value = char.IsAsciiDigit(c) ? c - '0' : c - 'A';

            // Even 1-indexed positions score the value directly; odd ones use the offset table.
            sum += i % 2 == 0 ? OddValues[value] : value;
        }
        // The remainder is 0-25, which maps onto A-Z.
        return (char)('A' + sum % 26);
    }
}
