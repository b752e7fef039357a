using Money = MelraNo.Core.Hands.Money;

namespace MelraNo.Data;

/// <summary>Обзор банкрола: views комнат + итог, funds и poker.</summary>
public sealed record BankrollOverviewResult(
    IReadOnlyList<BankrollRoomView> Rooms,
    Money Total,           // = funds + poker
    Money TotalFunds,
    Money TotalPoker);
