using System;
using System.Collections.Generic;

namespace MelraNo.Core.Parsing.Platforms.IPoker;

/// <summary>
/// Decodes iPoker's space-separated hole-card notation (suit first, e.g. `<c>SA H10</c>`) into
/// value-then-suit tokens (e.g. `["As", "Th"]`).
/// Returns null when any token is malformed or when no token is present.
/// </summary>
internal static class HandIPokerCards
{
    internal static IReadOnlyList<string>? Parse(string? raw)
    {
        if (string.IsNullOrWhiteSpace(raw)) return null;
        // Repeated or surrounding spaces produce no empty tokens, so "SA  H10" still gives two
        // cards.
        var parts = raw.Split(' ', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries);
        var list = new List<string>(parts.Length);
        foreach (var p in parts)
        {
            var norm = One(p);
            // One bad token rejects the whole hand rather than returning a partial list.
            if (norm is null) return null;
            list.Add(norm);
        }
        return list.Count > 0 ? list : null;
    }

    private static string? One(string token)
    {
        // iPoker uses c/d/h/s + value (`10` for ten).
        if (token.Length < 2) return null;
        var suit = char.ToLowerInvariant(token[0]);
        if (suit is not ('c' or 'd' or 'h' or 's')) return null;
        // Everything after the suit letter is the value, so "H10" yields "10" and "SA" yields "A".
        var valueRaw = token[1..].ToUpperInvariant();
        // Ten is the only two-character value; it collapses to "T" so every output token has
        // exactly two characters.
        if (valueRaw == "10") valueRaw = "T";
        else if (valueRaw.Length != 1) return null;
        if (valueRaw is not ("2" or "3" or "4" or "5" or "6" or "7" or "8" or "9" or "T" or "J" or "Q" or "K" or "A"))
            return null;
        return $"{valueRaw}{suit}";
    }
}
