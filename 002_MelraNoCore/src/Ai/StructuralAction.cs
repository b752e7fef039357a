using MelraNo.Core.Hands;

namespace MelraNo.Core.Ai;

/// <summary>Un'azione con il contesto del piatto e dell'ordine di parola in cui è avvenuta.</summary>
public sealed record StructuralAction(
    HandAction Action,
    int RaiseNumber,
    bool SetsNewHigh,
    bool IsLast,
    decimal PotBefore,
    decimal PotAfter,
    decimal MaxCommittedBefore,
    decimal CommittedAfter,
    decimal MinRaiseTo,
    bool IsLiveBlindOrVoluntary)
{
    /// <summary>Chi deve ancora parlare dopo questa azione; <c>null</c> quando l'ordine non è più ricostruibile.</summary>
    public IReadOnlyList<string>? ToActAfter { get; init; }
}
