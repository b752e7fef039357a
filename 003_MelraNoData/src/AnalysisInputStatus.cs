namespace MelraNo.Data;

/// <summary>Outcome of deriving the analysis input of a Review.</summary>
public enum AnalysisInputStatus
{
    /// <summary>
    /// Ok is the only value that carries usable analysis input; every other value is a reason none
    /// could be derived.
    /// </summary>
    Ok,
    RawUnavailable,
    HandNotFound,
    InvalidHand,
    MultipleHands,
    NoHeroDecision
}
