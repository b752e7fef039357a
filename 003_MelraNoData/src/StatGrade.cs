namespace MelraNo.Data;

/// <summary>US-22 sample weight (ADR0006 CD4/CD7) — derived, never stored.</summary>
public enum SampleWeight { None, Insufficient, Partial, Full }

public enum StatGrade { Neutral, Good, Bad }

/// <summary>FASE B ADR0012 CD6: the stats generation this build produces. Bumping it is
/// a deliberate human decision.</summary>
public static class StatsGeneration
{
    /// <summary>
    /// A fixed constant; changing it marks a new generation of stats.
    /// </summary>
    public const int Current = 1;
}
