namespace MelraNo.Core.Subscriptions;

/// <summary>I Paesi (ISO a due lettere) in cui si vende: quelli del codice fiscale italiano.</summary>
public static class SalesArea
{
    public static readonly IReadOnlyList<string> Codes = ["IT", "SM", "VA"];

    /// <summary>Il codice in maiuscolo senza spazi; <c>null</c> se vuoto.</summary>
    public static string? Normalize(string? country)
        => string.IsNullOrWhiteSpace(country) ? null : country.Trim().ToUpperInvariant();

    public static bool Contains(string? country) => Normalize(country) is { } c && Codes.Contains(c);
}
