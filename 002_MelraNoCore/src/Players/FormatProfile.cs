using MelraNo.Core.Hands;

namespace MelraNo.Core.Players;

/// <summary>Le soglie di un formato: i toni delle statistiche degli avversari e gli obiettivi dell'eroe.</summary>
public sealed class FormatProfile
{
    private readonly IReadOnlyDictionary<string, (int Green, int Red)> _tones;
    private readonly IReadOnlyDictionary<string, HeroTarget> _targets;

    public FormatProfile(HandFormat format, IReadOnlyDictionary<string, (int Green, int Red)> tones, IReadOnlyList<HeroTarget> targets)
    {
        Format = format;
        _tones = tones;
        _targets = targets.ToDictionary(t => t.Code, StringComparer.Ordinal);
    }

    public HandFormat Format { get; }

    public (int Green, int Red)? ToneOf(string code) => _tones.TryGetValue(code, out var t) ? t : null;

    public HeroTarget? TargetOf(string code) => _targets.GetValueOrDefault(code);
}
