using MelraNo.Core.Hands;

namespace MelraNo.Core.Parsing;

/// <summary>Le posizioni dei posti dal bottone: SB e BB dopo il bottone, poi da CO indietro; meno posti tolgono le prime.</summary>
internal static class SeatPositions
{
    private static readonly TablePosition[] BeforeButton =
        [TablePosition.UTG, TablePosition.UTG1, TablePosition.UTG2, TablePosition.MP, TablePosition.HJ, TablePosition.CO];

    /// <summary><paramref name="seats"/> in ordine di numero; il bottone è il posto indicato o l'ultimo occupato prima di lui.</summary>
    internal static Dictionary<int, TablePosition> Assign(IReadOnlyList<int> seats, int buttonSeat)
    {
        var result = new Dictionary<int, TablePosition>();
        var n = seats.Count;
        if (n == 0) return result;
        var btn = seats.Count(s => s <= buttonSeat) is var before and > 0 ? before - 1 : n - 1;
        result[seats[btn]] = TablePosition.BTN;
        // Heads-up the button posts the small blind and acts last after the flop, so it keeps BTN.
        if (n == 2) { result[seats[(btn + 1) % n]] = TablePosition.BB; return result; }
        result[seats[(btn + 1) % n]] = TablePosition.SB;
        result[seats[(btn + 2) % n]] = TablePosition.BB;
        for (var k = 1; k <= n - 3; k++)
            result[seats[(btn - k + n) % n]] = BeforeButton[Math.Max(0, BeforeButton.Length - k)];
        return result;
    }
}
