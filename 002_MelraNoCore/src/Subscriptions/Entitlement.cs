namespace MelraNo.Core.Subscriptions;

/// <summary>
/// What a player may do. There are two lines. The Tracker is the base product, and the AI line
/// is an optional subscription on top of it. The AI line cannot be open without the Tracker.
/// The record is immutable and compares equal by value.
/// </summary>
public sealed record Entitlement(
    bool TrackerEnabled,
    bool AiEnabled,
    int? AiStakeCeilingCents,
    int? HandCap = null)
{
    /// <summary>Nothing at all.</summary>
    public static readonly Entitlement Paywalled = new(false, false, null);

    /// <summary>
    /// Why the AI line is closed: the Tracker itself is closed, the AI line alone is closed, or
    /// nothing is closed.
    /// </summary>
    public AiAccessGap AiGap => TrackerEnabled
        ? (AiEnabled ? AiAccessGap.None : AiAccessGap.Ai)
        : AiAccessGap.App;
}
