using MelraNo.Core;
using MelraNo.Core.Hands;
using MelraNo.Core.Players;

namespace MelraNo.Data;

/// <summary>Отчёт стола Live-сессии.</summary>
/// <param name="TableName">Название стола.</param>
/// <param name="Nl">Лимит стола.</param>
/// <param name="Hands">Число рук сессии.</param>
/// <param name="Pnl">P&amp;L сессии.</param>
/// <param name="WinrateBb100">Winrate в bb/100.</param>
/// <param name="ShowdownPct">Процент шоудаунов.</param>
/// <param name="StartAt">Начало сессии.</param>
/// <param name="EndAt">Конец сессии.</param>
/// <param name="Opponents">Блок оппонентов.</param>
/// <param name="Recent">Блок последних рук героя.</param>
public sealed record LiveTableView(
    string TableName,
    string Nl,
    int Hands,
    Money Pnl,
    double? WinrateBb100,
    double? ShowdownPct,
    DateTime StartAt,
    DateTime EndAt,
    IReadOnlyList<LiveOpponentView> Opponents,
    IReadOnlyList<LiveRecentHand> Recent);
