using System.Collections.Generic;

namespace MelraNo.Core.Parsing.Platforms.IPoker;

/// <summary>
/// Maps iPoker seat numbers to slot indices. For 6- and 9-player tables the
/// seat numbers follow known layouts (e.g. `1, 3, 5, 6, 8, 10` for 6 players),
/// and the position of a seat within that layout is used as its slot.
/// </summary>
public static class HandIPokerSeats
{
    private static readonly Dictionary<int, int[]> Canonical = new()
    {
        [6] = [1, 3, 5, 6, 8, 10],
        [9] = [1, 2, 3, 4, 5, 6, 8, 9, 10],
    };

    /// <summary>
    /// Maps an iPoker seat number to its slot index.
    /// Falls back to `seat - 1` clamped to 0..maxPlayers-1 when the table
    /// size has no known layout or the seat is not part of it.
    /// </summary>
    public static int SlotOf(int seatNumber, int maxPlayers)
    {
        if (Canonical.TryGetValue(maxPlayers, out var canonical))
        {
            // The slot is the seat's position in the layout, e.g. seat 8 at a 6-max table gives
            // slot 4.
            var idx = System.Array.IndexOf(canonical, seatNumber);
            if (idx >= 0) return idx;
        }
        // Seat 10 at a 6-max table with no layout match clamps to slot 5, the last slot.
        return System.Math.Clamp(seatNumber - 1, 0, LastSeatIndex(maxPlayers));
    }

    /// <summary>
    /// A maxPlayers of zero or less clamps every fallback slot to 0.
    /// </summary>
    private static int LastSeatIndex(int maxPlayers) => maxPlayers > 0 ? maxPlayers - 1 : 0;
}
