using MelraNo.Core.Hands;

namespace MelraNo.Core.Ai;

/// <summary>
/// How big the table is taken to be for a hand that never recorded one: the declared
/// <see cref="HandModel.MaxPlayers"/>, or <see cref="AssumedWhenUndeclared"/> in its absence.
/// </summary>
public static class AnalysisTableSize
{
    /// <summary>
    /// This is used only when the hand declares no MaxPlayers.
    /// </summary>
    public const int AssumedWhenUndeclared = 6;

    public static int Of(HandModel hand) => hand.MaxPlayers ?? AssumedWhenUndeclared;
}
