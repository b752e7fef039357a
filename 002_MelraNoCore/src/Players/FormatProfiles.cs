using MelraNo.Core.Hands;

namespace MelraNo.Core.Players;

/// <summary>
/// Il profilo di ogni formato cash NLHE: short-handed (fino a 6 posti) o full ring. Nessun profilo
/// per un formato ignoto: chi chiede non colora e non giudica.
/// </summary>
public static class FormatProfiles
{
    // Toni degli avversari: sopra la linea verde è un tratto da sfruttare, sotto la rossa un avversario solido.
    private static readonly IReadOnlyDictionary<string, (int Green, int Red)> Tones = new Dictionary<string, (int, int)>(StringComparer.Ordinal)
    {
        ["VPIP"] = (35, 18),
        ["FOLD_TO_THREE_BET"] = (65, 40),
        ["FOLD_TO_CBET_FLOP"] = (60, 35),
        ["WTSD"] = (35, 22),
    };

    private static readonly IReadOnlyList<HeroTarget> ShortHanded =
    [
        new("VPIP", "VPIP", "VPIP", (22, 28), (19, 31), (16, 35), (12, 42)),
        new("PFR", "PFR", "PFR", (17, 23), (14, 26), (11, 30), (8, 35)),
        new("THREE_BET", "3-Bet", "3-Bet", (7, 10), (5, 12), (4, 14), (2, 18)),
        new("FOLD_TO_THREE_BET", "Fold to 3-Bet", "Fold/3B", (45, 60), (40, 65), (35, 70), (25, 80)),
        new("CBET_FLOP", "C-Bet Flop", "C-Bet", (50, 65), (45, 72), (38, 80), (30, 88)),
        new("FOLD_TO_CBET_FLOP", "Fold to C-Bet", "Fold/Cb", (35, 50), (30, 55), (25, 62), (18, 70)),
        new("WTSD", "WTSD", "WTSD", (25, 31), (23, 33), (20, 36), (16, 40)),
    ];

    private static readonly IReadOnlyList<HeroTarget> FullRing =
    [
        new("VPIP", "VPIP", "VPIP", (15, 20), (13, 23), (11, 27), (8, 33)),
        new("PFR", "PFR", "PFR", (12, 17), (10, 19), (8, 22), (5, 27)),
        new("THREE_BET", "3-Bet", "3-Bet", (5, 8), (4, 10), (3, 12), (1, 15)),
        new("FOLD_TO_THREE_BET", "Fold to 3-Bet", "Fold/3B", (50, 65), (45, 70), (38, 75), (28, 85)),
        new("CBET_FLOP", "C-Bet Flop", "C-Bet", (50, 65), (45, 72), (38, 80), (30, 88)),
        new("FOLD_TO_CBET_FLOP", "Fold to C-Bet", "Fold/Cb", (38, 52), (33, 57), (27, 64), (20, 72)),
        new("WTSD", "WTSD", "WTSD", (24, 30), (22, 32), (19, 35), (15, 39)),
    ];

    public static FormatProfile? For(HandFormat? format) =>
        format is { Game: PokerGame.Nlhe, Type: GameType.Cash }
            ? new FormatProfile(format, Tones, format.TableSize <= 6 ? ShortHanded : FullRing)
            : null;
}
