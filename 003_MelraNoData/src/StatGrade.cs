namespace MelraNo.Data;

/// <summary>Sample weight — derived, never stored.</summary>
public enum SampleWeight { None, Insufficient, Partial, Full }

public enum StatGrade { Neutral, Good, Bad }

/// <summary>The stats generation this build produces. Bumping it is
/// a deliberate human decision.</summary>
public static class StatsGeneration
{
    /// <summary>
    /// A fixed constant; changing it marks a new generation of stats.
    /// </summary>
    public const int Current = 1;
}
