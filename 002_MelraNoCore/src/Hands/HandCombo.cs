namespace MelraNo.Core.Hands;

/// <summary>Le carte dell'eroe come combinazione della griglia 13×13: <c>AA</c>, <c>AKs</c>, <c>AKo</c>.</summary>
public static class HandCombo
{
    private const string Ranks = "AKQJT98765432";

    /// <summary>La combinazione di due carte separate da spazio (<c>Ah Kd</c> → <c>AKo</c>); null se non sono due carte valide.</summary>
    public static string? Normalize(string? cards)
    {
        var c = cards?.Split(' ', StringSplitOptions.RemoveEmptyEntries);
        if (c is not { Length: 2 } || !HandEvaluator.IsValidCard(c[0]) || !HandEvaluator.IsValidCard(c[1]) || c[0] == c[1]) return null;
        var (hi, lo) = Ranks.IndexOf(c[0][0]) <= Ranks.IndexOf(c[1][0]) ? (c[0], c[1]) : (c[1], c[0]);
        return hi[0] == lo[0] ? $"{hi[0]}{lo[0]}" : $"{hi[0]}{lo[0]}{(hi[1] == lo[1] ? 's' : 'o')}";
    }

    /// <summary>Le 169 caselle riga per riga dall'asso: coppie in diagonale, suited sopra, offsuit sotto.</summary>
    public static IReadOnlyList<string> Grid() =>
        [.. from i in Enumerable.Range(0, 13) from j in Enumerable.Range(0, 13)
            select i == j ? $"{Ranks[i]}{Ranks[j]}" : i < j ? $"{Ranks[i]}{Ranks[j]}s" : $"{Ranks[j]}{Ranks[i]}o"];

    /// <summary>Quante mani per combinazione.</summary>
    public static IReadOnlyDictionary<string, ComboCell> Aggregate<TNet>(IEnumerable<(string Combo, TNet Net)> hands) =>
        hands.GroupBy(h => h.Combo, StringComparer.Ordinal).ToDictionary(g => g.Key, g => new ComboCell(g.Count()), StringComparer.Ordinal);

    /// <summary>La fascia di frequenza della legenda: 0, 1-9, 10-29, 30-79, 80+.</summary>
    public static int FrequencyLevel(int count) => count switch { <= 0 => 0, < 10 => 1, < 30 => 2, < 80 => 3, _ => 4 };
}
