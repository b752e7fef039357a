using MelraNo.Core.Hands;

namespace MelraNo.Data;

/// <summary>Headline KPIs for the selected hero account.</summary>
public sealed record HeroKpis(
    Money Pnl,
    int Hands,
    double? WinrateBb100,
    double? ProfitFactor,
    double? ShowdownPct,
    Money Wins,
    Money Losses,
    double? ShowdownWonPct);
