using MelraNo.Core.Hands;

namespace MelraNo.Core.Bankroll;

/// <summary>
/// Le sale note al bankroll. PokerStars e Sisal condividono lo stesso formato di hand history
/// (un parser solo), quindi le loro mani non si attribuiscono a una delle due.
/// Una sala fuori catalogo è testo libero, in euro, senza mani.
/// </summary>
public static class BankrollRoomCatalog
{
    public static IReadOnlyList<BankrollRoom> All { get; } =
    [
        new("pokerstars.it", "PokerStars", new HandSource("pokerstars.it", Currency.Eur)),
        new("sisal.it", "Sisal", new HandSource("pokerstars.it", Currency.Eur)),
        new("ipoker.it", "Lottomatica", new HandSource("ipoker.it", Currency.Eur)),
    ];

    private static BankrollRoom? Find(string room) => All.FirstOrDefault(r => r.Code == room);

    public static string LabelOf(string room) => Find(room)?.Label ?? room;

    public static Currency CurrencyOf(string room) => Find(room)?.Source?.Currency ?? Currency.Eur;

    public static HandSource? SourceOf(string room) => Find(room)?.Source;
}
