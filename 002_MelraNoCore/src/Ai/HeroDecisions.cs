using MelraNo.Core.Hands;

namespace MelraNo.Core.Ai;

/// <summary>Se l'eroe ha preso decisioni nella mano (un'azione che non sia un buio messo).</summary>
public static class HeroDecisions
{
    public static bool Any(HandModel hand) =>
        Streets(hand).Any(s => s.Any(a => IsDecision(hand, a)));

    /// <summary>L'eroe ha deciso soltanto preflop: nessuna sua decisione sugli street successivi.</summary>
    public static bool OnlyPreflop(HandModel hand) =>
        hand.Actions.Preflop.Any(a => IsDecision(hand, a))
        && !Streets(hand).Skip(1).Any(s => s.Any(a => IsDecision(hand, a)));

    private static bool IsDecision(HandModel hand, HandAction a) =>
        a.Player == hand.Hero && a.Action != ActionType.Post;

    private static IEnumerable<IReadOnlyList<HandAction>> Streets(HandModel hand) =>
        [hand.Actions.Preflop, hand.Actions.Flop, hand.Actions.Turn, hand.Actions.River];
}
