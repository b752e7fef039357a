/*
 * Per-room bankroll view pairing a room's anchor, breakdown and latest snapshot, exposing its
 * balance as Money in the currency tied to the room's platform code.
 */
using MelraNo.Core.Bankroll;
using MelraNo.Core.Hands;

namespace MelraNo.Data;

/// <summary>Вью per-room банкролла: anchor + breakdown + latestSnapshot. <c>HasInitial</c> — есть ли строка initial у комнаты.</summary>
public sealed record BankrollRoomView(
    string PlatformCode,
    string? AnchorIso,
    string? AnchorMovementId,
    bool HasInitial,
    RoomBreakdown Breakdown,
    BankrollSnapshot? LatestSnapshot,
    bool PokerUnattributable = false)
{
    public long BalanceCents => Breakdown.BalanceCents;
    /// <summary>
    /// Currency is looked up from the platform code on each access rather than stored, so
    /// InCurrency and Balance always use the catalog's currency for this room.
    /// </summary>
    public Currency Currency => BankrollRoomCatalog.CurrencyOf(PlatformCode);
    public Money InCurrency(long cents) => Money.Of(cents, Currency);
    public Money Balance => InCurrency(BalanceCents);
}
