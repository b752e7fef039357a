namespace MelraNo.Core.Subscriptions;

/// <summary>The promo an anonymous cart was priced with, so it stays honoured post-login.</summary>
public sealed record PendingDiscount(
    decimal Percent,
    DiscountDuration Duration,
    int? Months,
    DateTime? RedeemByUtc)
{
    /// <summary>Wire form from the discount check: <c>once</c> | <c>repeating</c> | <c>forever</c>.</summary>
    public static DiscountDuration? ParseDuration(string? wire) => wire switch
    {
        "once" => DiscountDuration.Once,
        "repeating" => DiscountDuration.Repeating,
        "forever" => DiscountDuration.Forever,
        _ => null,
    };

    /// <summary>
    /// Anything that is not Once or Repeating writes as "forever", so a value outside the three
    /// known cases never fails to serialise.
    /// </summary>
    public static string ToWire(DiscountDuration d) => d switch
    {
        DiscountDuration.Once => "once",
        DiscountDuration.Repeating => "repeating",
        _ => "forever",
    };

    /// <summary>Builds a pending discount, or <c>null</c> when it doesn't validate.</summary>
    public static PendingDiscount? TryCreate(decimal? percent, string? duration, int? months, DateTime? redeemByUtc)
    {
        // The percent must lie in (0, 100]: zero, negative or over-100 discounts are rejected, and
        // 100 is a full discount.
        if (percent is null || percent.Value <= 0m || percent.Value > 100m) return null;
        if (ParseDuration(duration) is not { } d) return null;
        // Only a repeating discount needs a positive month count; for once and forever the months
        // are dropped to null below.
        if (d == DiscountDuration.Repeating && months is null or <= 0) return null;
        return new PendingDiscount(percent.Value, d, d == DiscountDuration.Repeating ? months : null, redeemByUtc);
    }
}
