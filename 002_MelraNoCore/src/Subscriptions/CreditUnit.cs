namespace MelraNo.Core.Subscriptions;

/// <summary>L'unità in cui si contano i crediti concessi.</summary>
public static class CreditUnit
{
    public const long Size = 10;

    public static long Nearest(double credits) =>
        (long)Math.Round(credits / Size, MidpointRounding.AwayFromZero) * Size;
}
