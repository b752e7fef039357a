namespace MelraNo.Data;

/// <summary>One opponent stat on the live board: the rounded percentage and its opportunities.</summary>
public sealed record LiveStat(int? Pct, int Opp)
{
    public static LiveStat None { get; } = new(null, 0);
}
