using MelraNo.Core.Ai;

namespace MelraNo.Core.Hands;

/// <summary>Le carte nella forma rank+seme (<c>Ah</c>, <c>Td</c>) e il punto che formano.</summary>
public static class HandEvaluator
{
    private const string Ranks = "23456789TJQKA";

    public static bool IsValidCard(string? card) =>
        card is { Length: 2 } && Ranks.Contains(card[0]) && card[1] is 'c' or 'd' or 'h' or 's';

    /// <summary>Il punto migliore delle carte date (anche meno di cinque): categoria e rank che lo ordinano.</summary>
    internal static HandValue Evaluate(IReadOnlyList<string> cards)
    {
        var ranks = cards.Select(Rank).ToList();
        var flush = cards.GroupBy(c => c[1]).FirstOrDefault(g => g.Count() >= 5)?.Select(Rank).OrderDescending().ToList();
        if (flush is not null && StraightTop(flush) is > 0 and var sf) return new(HandCategory.StraightFlush, [sf]);
        var groups = ranks.GroupBy(r => r).OrderByDescending(g => g.Count()).ThenByDescending(g => g.Key).ToList();
        var order = groups.Select(g => g.Key).ToList();
        var straight = StraightTop(ranks);
        return (groups[0].Count(), groups.Count > 1 ? groups[1].Count() : 0) switch
        {
            (4, _) => new(HandCategory.Quads, order),
            (3, >= 2) => new(HandCategory.FullHouse, order),
            _ when flush is not null => new(HandCategory.Flush, flush.Take(5).ToList()),
            _ when straight > 0 => new(HandCategory.Straight, [straight]),
            (3, _) => new(HandCategory.Trips, order),
            (2, 2) => new(HandCategory.TwoPair, order),
            (2, _) => new(HandCategory.Pair, order),
            _ => new(HandCategory.HighCard, order),
        };
    }

    /// <summary>Un progetto di colore (quattro carte di un seme) o di scala (quattro rank in cinque) cui contribuisce una carta dell'eroe.</summary>
    internal static bool HasDraw(IReadOnlyList<string> hole, IReadOnlyList<string> board)
    {
        var all = hole.Concat(board).ToList();
        if (all.GroupBy(c => c[1]).Any(g => g.Count() == 4 && hole.Any(h => h[1] == g.Key))) return true;
        var present = LowAce(all.Select(Rank)).ToHashSet();
        var mine = LowAce(hole.Select(Rank)).ToHashSet();
        return Enumerable.Range(1, 10).Any(lo => Enumerable.Range(lo, 5).Count(present.Contains) == 4 && Enumerable.Range(lo, 5).Any(mine.Contains));
    }

    private static int Rank(string card) => Ranks.IndexOf(card[0]) + 2;

    private static IEnumerable<int> LowAce(IEnumerable<int> ranks) => ranks.SelectMany(r => r == 14 ? new[] { 14, 1 } : [r]);

    /// <summary>La carta alta della scala migliore, l'asso anche basso; 0 senza scala.</summary>
    private static int StraightTop(IEnumerable<int> ranks)
    {
        var set = LowAce(ranks).ToHashSet();
        for (var top = 14; top >= 5; top--)
            if (Enumerable.Range(top - 4, 5).All(set.Contains)) return top;
        return 0;
    }
}
