namespace MelraNo.Core.Subscriptions;

/// <summary>I Paesi (ISO a due lettere) in cui si vende: lo Spazio economico europeo (UE, Islanda, Liechtenstein e Norvegia).</summary>
public static class SalesArea
{
    public static readonly IReadOnlyList<string> Codes =
    [
        "AT", "BE", "BG", "HR", "CY", "CZ", "DK", "EE", "FI", "FR", "DE", "GR", "HU", "IE", "IT",
        "LV", "LT", "LU", "MT", "NL", "PL", "PT", "RO", "SK", "SI", "ES", "SE", "IS", "LI", "NO",
    ];

    /// <summary>Il codice in maiuscolo senza spazi; <c>null</c> se vuoto.</summary>
    public static string? Normalize(string? country)
        => string.IsNullOrWhiteSpace(country) ? null : country.Trim().ToUpperInvariant();

    public static bool Contains(string? country) => Normalize(country) is { } c && Codes.Contains(c);
}
