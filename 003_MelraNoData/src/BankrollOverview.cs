namespace MelraNo.Data;

using MelraNo.Core.Bankroll;
using MelraNo.Core.Hands;

/// <summary>
/// Складання огляду банкрола поверх рядків БД і «чистої» математики
/// (<see cref="BankrollMath"/>). Розрахунок — читання; записів у БД нема.
/// </summary>
public static class BankrollOverview
{
    /// <summary>
    /// Збирає огляд: для кожної кімнати з рухами — якір, покер-результат, деталізація
    /// та найсвіжіший снапшот; підсумки — <see cref="Money.Sum"/> по рядках.
    /// </summary>
    /// <param name="movements">Рухи банкрола.</param>
    /// <param name="heroResults">Результати покер-рук героя для join і суми.</param>
    /// <param name="snapshots">Снапшоти банкрола.</param>
    public static BankrollOverviewResult Build(
        IReadOnlyList<BankrollMovement> movements,
        IReadOnlyList<HeroResultRow> heroResults,
        IReadOnlyList<BankrollSnapshot> snapshots)
    {
        // Null movements are dropped before grouping; each room's list keeps the input order, so
        // AnchorMovementId sees repository order (oldest first).
        var byRoom = movements
            .Where(m => m is not null)
            .GroupBy(m => m.PlatformCode, StringComparer.Ordinal)
            .ToDictionary(g => g.Key, g => (IReadOnlyList<BankrollMovement>)g.ToList(), StringComparer.Ordinal);

        // Picks the greatest SnapshotAt by ordinal string order, which matches chronological order
        // only while all timestamps share one fixed-width ISO format.
        var latest = snapshots
            .GroupBy(s => s.PlatformCode, StringComparer.Ordinal)
            .ToDictionary(
                g => g.Key,
                g => g.OrderByDescending(s => s.SnapshotAt, StringComparer.Ordinal).First(),
                StringComparer.Ordinal);

        // якір прив'язки покерного імпорту = AnchorIso кімнати
        var anchors = new Dictionary<string, string?>(StringComparer.Ordinal);
        // Anchors are computed for every room first because the poker join needs the full anchor
        // map before any room view is built.
        foreach (var (code, roomMoves) in byRoom)
            anchors[code] = BankrollMath.ResolveRoomAnchor(roomMoves).AnchorIso;

        var byPokerRoom = BankrollMath.PokerResultByRoom(
            heroResults, anchors, BankrollRoomCatalog.SourceOf);
        // Only the second element of the join result is used here; rooms in it are flagged on the
        // view.
        var sharedRooms = BankrollRoomJoin.Resolve(anchors.Keys, BankrollRoomCatalog.SourceOf).Item2;

        var rooms = new List<BankrollRoomView>(byRoom.Count);
        foreach (var (code, roomMoves) in byRoom)
        {
            var anchor = BankrollMath.ResolveRoomAnchor(roomMoves);
            // A room with no matched hand results gets a poker result of zero rather than being
            // skipped.
            var poker = byPokerRoom.TryGetValue(code, out var pc) ? pc : 0L;

            var breakdown = BankrollMath.ComputeRoomBreakdown(roomMoves, poker, anchor.AnchorIso);
            // snap stays null when the room has no snapshot.
            latest.TryGetValue(code, out var snap);

            rooms.Add(new BankrollRoomView(
                code,
                anchor.AnchorIso,
                AnchorMovementId(roomMoves, anchor.AnchorIso),
                anchor.HasInitial,
                breakdown,
                snap,
                sharedRooms.Contains(code)));
        }

        // Highest balance first; equal balances fall back to ordinal room code so the order is
        // stable across runs.
        rooms.Sort((a, b) =>
        {
            int byBalance = b.BalanceCents.CompareTo(a.BalanceCents);
            return byBalance != 0 ? byBalance : string.CompareOrdinal(a.PlatformCode, b.PlatformCode);
        });

        var balanceTotal = Money.Sum(rooms.Select(r => r.Balance));
        // Computed total excludes poker results, so it can be compared against the balance total
        // to show the poker contribution separately.
        var computedTotal = Money.Sum(rooms.Select(r => r.InCurrency(r.Breakdown.InitialCents + r.Breakdown.MovementsCents)));
        var pokerTotal = Money.Sum(rooms.Select(r => r.InCurrency(r.Breakdown.PokerCents)));

        return new BankrollOverviewResult(rooms, balanceTotal, computedTotal, pokerTotal);
    }

    // id якірного `initial` по даті (остання серед кількох з тією ж датою)
    private static string? AnchorMovementId(IReadOnlyList<BankrollMovement> roomMovements, string? anchorIso)
    {
        // No anchor date means no anchor id, even if initial movements exist.
        if (anchorIso is null) return null;

        string? id = null;
        // No break: with several initial movements on the anchor date, the last in list order
        // wins.
        foreach (var m in roomMovements)
            if (m.MovementType == "initial" && m.OccurredAt == anchorIso)
                id = m.Id;

        return id;
    }
}
