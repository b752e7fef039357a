using MelraNo.Core.Hands;
using MelraNo.Core.Metrics;

namespace MelraNo.Core.Players;

/// <summary>I contatori di un giocatore in un formato; <c>Format</c> null quando il formato non è noto.</summary>
public sealed record FormatCounters(HandFormat? Format, IReadOnlyDictionary<string, MetricCounter> Counters)
{
    public FormatProfile? Profile => FormatProfiles.For(Format);
}
