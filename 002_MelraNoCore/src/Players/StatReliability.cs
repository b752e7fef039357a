namespace MelraNo.Core.Players;

/// <summary>Soglie di campione: quando una statistica si mostra, quando si colora, e la sua fascia di affidabilità.</summary>
public static class StatReliability
{
    public const int MinShown = 10;
    public const int MinTone = 30;
    public const int MinToneStrict = 100;
    public const int MediumFrom = 100;
    public const int HighFrom = 500;

    public static bool ShowsStats(int hands) => hands >= MinShown;

    public static bool HasTone(int hands, bool strict) => hands >= (strict ? MinToneStrict : MinTone);

    /// <summary>La fascia di un campione; <paramref name="strict"/> chiede il doppio per ogni fascia.</summary>
    public static ReliabilityBand Band(int hands, bool strict = true)
    {
        var n = strict ? hands / 2 : hands;
        return n >= HighFrom ? ReliabilityBand.High
             : n >= MediumFrom ? ReliabilityBand.Medium
             : n >= MinShown ? ReliabilityBand.Low
             : ReliabilityBand.None;
    }
}
