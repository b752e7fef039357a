using MelraNo.Core.Players;

namespace MelraNo.Core.Parsing;

/// <summary>Conta, per piattaforma, con quale nickname l'eroe compare nelle hand history e in quante mani.</summary>
public static class HeroCensus
{
    /// <summary>Un avvistamento per piattaforma e nickname, i più frequenti prima.</summary>
    public static IReadOnlyList<HeroSighting> Count(HandParserRegistry registry, IEnumerable<string> texts)
    {
        var counts = new Dictionary<(string Platform, string Hero), int>();
        foreach (var text in texts)
        {
            if (registry.RecognizeText(text) is not { } parser) continue;
            foreach (var block in parser.SplitHands(text))
                if (!parser.IsExcludedBlock(block) && parser.BuildModel(block) is { } hand)
                    counts[(hand.PlatformCode, hand.Hero)] = counts.GetValueOrDefault((hand.PlatformCode, hand.Hero)) + 1;
        }
        return [.. counts.OrderByDescending(c => c.Value).ThenBy(c => c.Key.Hero, StringComparer.Ordinal)
            .Select(c => new HeroSighting(c.Key.Platform, c.Key.Hero, c.Value))];
    }
}
