namespace MelraNo.Core.Players;

/// <summary>
/// Dà un tipo a un avversario con le linee del suo formato: sotto la linea rossa del VPIP è un nit,
/// sopra la verde è largo (maniac se rilancia quasi tutto, altrimenti passivo); in mezzo è un regular
/// solo se rilancia gran parte di quel che gioca. Un avversario nella media non ha tipo.
/// </summary>
public static class OpponentClassifier
{
    private const double AggressiveRatio = 0.7;
    private const double PassiveRatio = 0.4;
    private const int FishAboveGreen = 15;

    public static OpponentType? Classify(FormatProfile? profile, double? vpip, double? pfr)
    {
        if (profile?.ToneOf("VPIP") is not { } line || vpip is not { } v || pfr is not { } p) return null;
        if (v <= line.Red) return OpponentType.Nit;
        var ratio = p / Math.Max(v, 1);
        if (v >= line.Green)
            return ratio >= AggressiveRatio ? OpponentType.Maniac
                : v >= line.Green + FishAboveGreen ? OpponentType.Fish
                : OpponentType.Lp;
        if (ratio < PassiveRatio) return OpponentType.Lp;
        if (ratio < AggressiveRatio) return null;
        return profile.TargetOf("VPIP") is { } t && v > t.Ideal.Hi ? OpponentType.Lag : OpponentType.Tag;
    }
}
