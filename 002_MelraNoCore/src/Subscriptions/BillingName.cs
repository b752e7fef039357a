namespace MelraNo.Core.Subscriptions;

/// <summary>
/// Nome e cognome della persona intestataria della carta al checkout.
/// </summary>
public static class BillingName
{
    /// <summary>
    /// Lunghezza massima del nome normalizzato.
    /// </summary>
    public const int MaxLength = 80;

    /// <summary>
    /// Pulisce gli spazi e accetta solo un nome vero, con almeno una lettera,
    /// senza caratteri di controllo e di non più di ottanta caratteri.
    /// </summary>
    public static string? Normalize(string? value)
    {
        if (string.IsNullOrWhiteSpace(value))
        {
            return null;
        }
        // A null separator splits on any whitespace, collapsing runs and trimming the ends: "
        // Anna \t Rossi " becomes "Anna Rossi".
        var parts = value.Split((char[]?)null, StringSplitOptions.RemoveEmptyEntries);
        var joined = string.Join(' ', parts);
        // The limit is checked after collapsing, so extra spaces in the input do not count toward
        // the 80.
        if (joined.Length > MaxLength)
        {
            return null;
        }
        // Control characters are rejected, and so is a value made only of digits or symbols, such
        // as "123".
        if (joined.Any(char.IsControl) || !joined.Any(char.IsLetter))
        {
            return null;
        }
        return joined;
    }

    /// <summary>Il nome e cognome composti.</summary>
    public static string Full(string firstName, string lastName)
        => firstName + " " + lastName;
}
