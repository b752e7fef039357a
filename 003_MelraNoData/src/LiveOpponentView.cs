using MelraNo.Core;
using MelraNo.Core.Hands;
using MelraNo.Core.Players;

namespace MelraNo.Data;

/// <summary>Строка блока оппонентов.</summary>
/// <param name="PlayerId">Канонический профиль Live.</param>
/// <param name="PlatformCode">Платформа агрегата.</param>
/// <param name="Name">Имя оппонента.</param>
/// <param name="Type">Тип оппонента.</param>
/// <param name="ReliableType">true — тип авторитетный.</param>
/// <param name="Hands">Число рук в выборке.</param>
/// <param name="Vpip">VPIP.</param>
/// <param name="Pfr">PFR.</param>
/// <param name="Gap">GAP.</param>
/// <param name="Bet3">3BET.</param>
/// <param name="Cbet">Cbet.</param>
/// <param name="Wtsd">WTSD.</param>
public sealed record LiveOpponentView(
    string PlayerId,
    string PlatformCode,
    string Name,
    OpponentType? Type,
    bool ReliableType,
    int Hands,
    LiveStat Vpip,
    LiveStat Pfr,
    LiveStat Gap,
    LiveStat Bet3,
    LiveStat Cbet,
    LiveStat Wtsd)
{
    /// <summary>Формат рук агрегата.</summary>
    public HandFormat Format { get; init; }
}
