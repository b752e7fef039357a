using MelraNo.Core.Hands;
using MelraNo.Core.Localization;
using MelraNo.Core.Players;

namespace MelraNo.Data;

/// <summary>
/// Consiglio di bankroll per un formato giocato, col numero di mani
/// giocate in quel formato.
/// </summary>
public sealed record FormatAdvice(HandFormat? Format, int Hands, BankrollAdviceResult Advice)
{
    /// <summary>
    /// Vero quando il formato non ha un profilo con le soglie.
    /// </summary>
    public bool NoThresholds => Format is not null && FormatProfiles.For(Format) is null;
}

/// <summary>
/// Set completo dei consigli: uno per formato + la voce condivisa
/// (low bankroll dedup) quando ce n'è più di uno.
/// </summary>
public sealed record FormatAdviceSet(
    IReadOnlyList<FormatAdvice> Formats,
    IReadOnlyList<LocalizedText> Shared)
{
    /// <summary>Più di un formato giocato.</summary>
    public bool IsMulti => Formats.Count > 1;
}

/// <summary>
/// Punto di partenza di una room e se ha un saldo iniziale.
/// </summary>
public sealed record RoomAnchor(string AnchorIso, bool HasInitial);

/// <summary>
/// Scomposizione del saldo di una room: saldo iniziale, movimenti,
/// poker, saldo finale e le partite escluse dal calcolo.
/// </summary>
public sealed record RoomBreakdown(
    long InitialCents,
    long MovementsCents,
    long PokerCents,
    long BalanceCents,
    int ExcludedCount,
    long ExcludedSumCents);

/// <summary>
/// La riconciliazione: scarto in centesimi e se torna.
/// </summary>
public sealed record Reconciliation(long DeltaCents, bool Match);
