namespace MelraNo.Core.Players;

/// <summary>
/// One radar target: the values the player is expected to sit in, as four
/// nested bands from the ideal outward.
/// </summary>
/// <param name="Ideal">The inner band.</param>
/// <param name="Acceptable">The next band out.</param>
/// <param name="Wide">Off target, but still inside a band of its own.</param>
/// <param name="Far">The outermost band.</param>
public sealed record HeroTarget(
    string Code,
    string Label,
    string ShortLabel,
    (int Lo, int Hi) Ideal,
    (int Lo, int Hi) Acceptable,
    (int Lo, int Hi) Wide,
    (int Lo, int Hi) Far);

/// <summary>One displayed stat — the shape shared by the three panels, the hero
/// radar, and both leak lists, so they can never disagree on what they are called.</summary>
public sealed record HeroStat(string Code, string Label, string ShortLabel);

/// <summary>Band checks against hero targets, and the seven displayed stats.</summary>
public static class HeroTargets
{
    /// <summary>
    /// Where a value falls against one target's four bands; <see cref="HeroBand.Off"/>
    /// when it lies outside all of them.
    /// </summary>
    public static HeroBand BandOf(HeroTarget target, double pct)
    {
        // Bands are tested innermost first, so a value lying in several nested bands gets the
        // tightest one. With Ideal 20–25 and Acceptable 18–28, a value of 22 is Ideal and 27 is
        // Acceptable.
        if (In(target.Ideal, pct)) return HeroBand.Ideal;
        if (In(target.Acceptable, pct)) return HeroBand.Acceptable;
        if (In(target.Wide, pct)) return HeroBand.Wide;
        if (In(target.Far, pct)) return HeroBand.Far;
        return HeroBand.Off;
    }

    /// <summary>A value is a leak from the wide band outward.</summary>
    public static bool IsLeak(HeroBand band) => band <= HeroBand.Wide;

    /// <summary>
    /// The radar's score for a band, counted from one.
    /// </summary>
    public static int RadarScore(HeroBand band) => (int)band + 1;

    /// <summary>
    /// Both ends are inclusive, and a fractional value is compared against the integer bounds. With
    /// Lo 20 and Hi 25, 25.0 is inside but 25.1 is outside.
    /// </summary>
    private static bool In((int Lo, int Hi) band, double v) => v >= band.Lo && v <= band.Hi;

    /// <summary>The seven versus-stats, in radar order.</summary>
    public static IReadOnlyList<HeroStat> Stats { get; } =
    [
        new("VPIP", "VPIP", "VPIP"),
        new("PFR", "PFR", "PFR"),
        new("THREE_BET", "3-Bet", "3-Bet"),
        new("FOLD_TO_THREE_BET", "Fold to 3-Bet", "Fold/3B"),
        new("CBET_FLOP", "C-Bet Flop", "C-Bet"),
        new("FOLD_TO_CBET_FLOP", "Fold to C-Bet", "Fold/Cb"),
        new("WTSD", "WTSD", "WTSD"),
    ];

}
