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

    // Le linee dell'eroe vengono dagli obiettivi VPIP/PFR del formato stesso.
    private HeroTarget Vpip => _targets["VPIP"];
    private HeroTarget Pfr => _targets["PFR"];

    public HeroProfileRules HeroProfile => new(Vpip.Wide.Lo, Vpip.Wide.Hi, Pfr.Wide.Hi, Vpip.Ideal, 0.75);

    public HeroRelation HeroRelation => new(0.6, 0.8, Pfr.Ideal.Lo);

    public GapRules Gap => new(2, Vpip.Ideal.Lo - Pfr.Ideal.Lo, Vpip.Ideal.Hi - Pfr.Ideal.Lo);
}
