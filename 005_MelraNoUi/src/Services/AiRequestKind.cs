namespace MelraNo.Ui.Services;

/// <summary>How an interpretation is being requested from the hosted AI.</summary>
public enum AiRequestKind
{
    /// <summary>
    /// The two ways a request can identify the hand to interpret.
    /// </summary>
    RawHand,
    HandId,
}
