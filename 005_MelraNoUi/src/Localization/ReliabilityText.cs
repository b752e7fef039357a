using MelraNo.Core.Players;

namespace MelraNo.Ui.Localization;

/// <summary>How a sample's reliability shows: the catalog key of its band and the classes of a coloured value.</summary>
public static class ReliabilityText
{
    public static string BandKey(ReliabilityBand band) => "rel.band." + band.ToString().ToLowerInvariant();

    /// <summary>Dimmed while the sample is below the medium band.</summary>
    public static string WeakClass(int hands, bool strict) => StatReliability.Band(hands, strict) < ReliabilityBand.Medium ? "weak" : "";

    public static string ValueClass(StatTone tone, int hands) =>
        ((tone switch { StatTone.Green => "pos", StatTone.Red => "neg", _ => "" }) + " " + WeakClass(hands, false)).Trim();
}
