namespace MelraNo.Core.Players;

/// <summary>Lo scarto preflop: VPIP meno PFR, in punti.</summary>
public static class PreflopGap
{
    public static int? Of(int? vpip, int? pfr) => vpip is { } v && pfr is { } p ? v - p : null;
}
