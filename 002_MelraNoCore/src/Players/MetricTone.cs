namespace MelraNo.Core.Players;

/// <summary>
/// The red/green call for one displayed number, read from the format profile's
/// own thresholds. Without thresholds or a value the call is neutral.
/// </summary>
public static class MetricTone
{
    public static StatTone For(FormatProfile? profile, string code, int pct)
    {
        var tones = profile?.ToneOf(code);
        // A missing profile, or a profile with no thresholds for this code, gives None instead of
        // a guess.
        return tones is { } t ? Split(pct, t.Green, t.Red) : StatTone.None;
    }

    /// <summary>
    /// A missing value carries no tone, even when the profile has thresholds for it.
    /// </summary>
    public static StatTone For(FormatProfile? profile, string code, int? pct) =>
        pct is { } v ? For(profile, code, v) : StatTone.None;

    /// <summary>Reliability-gated — see <see cref="StatReliability"/>. Below the
    /// reliability floor the call is <c>None</c>.</summary>
    public static StatTone For(FormatProfile? profile, string code, int? pct, int usefulHands, bool strict = false) =>
        StatReliability.HasTone(usefulHands, strict) ? For(profile, code, pct) : StatTone.None;

    // At or above the green line is green; at or below the red line is red;
    // between the two lines no call is made.
    private static StatTone Split(int v, int green, int red)
    {
        // With green 30 and red 20: 35 is Green, 25 is None, and 20 is Red because the red line
        // itself counts as red.
        if (v < green) return v > red ? StatTone.None : StatTone.Red;
        return StatTone.Green;
    }
}
