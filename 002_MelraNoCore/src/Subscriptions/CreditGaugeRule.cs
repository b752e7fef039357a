namespace MelraNo.Core.Subscriptions;

/// <summary>
/// L'indicatore dei crediti: la parte consumata della quota del piano e il suo colore (oltre metà
/// rimasta: ok; oltre un quinto: attenzione; sotto: critico). Senza quota conta solo se resta qualcosa.
/// </summary>
public static class CreditGaugeRule
{
    public sealed record Gauge(CreditGaugeTone Tone, double? ConsumedArc, bool PendingRecharge);

    public static Gauge For(CreditBalance balance, DateTime nowUtc)
    {
        var recharged = balance.Plafond > 0 && balance.PeriodEndUtc is { } end && end <= nowUtc;
        var quota = Math.Max(balance.PlafondGranted ?? 0, balance.Plafond);
        if (quota <= 0)
            return new(balance.Total > 0 ? CreditGaugeTone.Ok : CreditGaugeTone.Critical, null, recharged);
        var left = Math.Clamp((double)Math.Min(balance.Total, quota) / quota, 0, 1);
        var tone = recharged || left > 0.5 ? CreditGaugeTone.Ok : left > 0.2 ? CreditGaugeTone.Caution : CreditGaugeTone.Critical;
        return new(tone, recharged ? 0 : 1 - left, recharged);
    }
}
