using MelraNo.Core.Localization;

namespace MelraNo.Core.Subscriptions;

/// <summary>
/// Single source of truth for subscription plan codes → display names (Italian, English).
/// </summary>
public static class PlanNames
{
    // Comparer keeps the lookup case-insensitive.
    private static readonly Dictionary<string, (string It, string En)> Names =
        new(StringComparer.OrdinalIgnoreCase)
        {
            ["free"] = ("Nessun abbonamento", "No subscription"),
            ["app"] = ("PokerImprove", "PokerImprove"),
            ["ia_nl2"] = ("Bronzo", "Bronze"),
            ["ia_nl5"] = ("Argento", "Silver"),
            ["ia_nl10"] = ("Oro", "Gold"),
            ["ia_nl25"] = ("Diamante", "Diamond"),
            ["ia_nl50"] = ("Challenger", "Challenger"),
        };

    /// <summary>Every plan code this table names.</summary>
    public static IReadOnlyCollection<string> Codes => Names.Keys;

    /// <summary>
    /// Display name for <paramref name="code"/>; falls back to <paramref name="fallback"/>, then the code.
    /// </summary>
    public static string? For(string? code, string? fallback, bool italian) =>
        code is not null && Names.TryGetValue(code, out var n)
            ? (italian ? n.It : n.En)
            : (string.IsNullOrWhiteSpace(fallback) ? code : fallback);

    /// <summary>
    /// Display name in the app wire form (<c>it</c>|<c>en</c>).
    /// </summary>
    public static string For(string? code, string? fallback, UiLanguage language) =>
        For(code, fallback, language == UiLanguage.Italian) ?? fallback!;
}
