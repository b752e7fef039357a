/*
 * Draws a pending discount as a card, and only when Discount is set: a title, a description picked
 * by the duration, an optional redeem-by line and the auto-apply note. The percent and the date
 * are formatted in the current culture, and the text comes from localized templates through
 * L.Format.
 */
using System.Globalization;
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;
using MelraNo.Core.Localization;
using MelraNo.Core.Subscriptions;
using MelraNo.Ui.Localization;

namespace MelraNo.Ui.Components;

/// <summary>The pending-discount confirmation box: the code's description (percent + duration,
/// optionally the redeem-by date) and a note that the discount is applied automatically.</summary>
public class DiscountBox : ComponentBase
{
    [Inject] private ILocalizer L { get; set; } = null!;

    /// <summary>The offer to confirm; renders nothing when there is no pending discount.</summary>
    [Parameter] public PendingDiscount? Discount { get; set; }

    protected override void BuildRenderTree(RenderTreeBuilder builder)
    {
        // Without a discount, the component adds no frames at all.
        if (Discount is not { } discount) return;

        builder.OpenElement(0, "div");
        builder.AddAttribute(1, "class", "card discount-box");
        builder.AddAttribute(2, "style", "margin-bottom:14px;max-width:680px");

        builder.OpenElement(3, "div");
        builder.AddAttribute(4, "style", "display:flex;justify-content:space-between;align-items:center;margin-bottom:6px");
        builder.OpenElement(5, "h2");
        builder.AddAttribute(6, "style", "margin:0");
        builder.AddContent(7, L["discount.title"]);
        builder.CloseElement();
        builder.CloseElement();
        builder.AddMarkupContent(8, "\r\n        ");

        builder.OpenElement(9, "p");
        builder.AddAttribute(10, "style", "margin:0");
        builder.AddContent(11, Describe(discount));
        builder.CloseElement();

        // Appears only when the discount has a redeem-by date.
        if (RedeemBy(discount) is { } redeemBy)
        {
            builder.OpenElement(12, "p");
            builder.AddAttribute(13, "style", "margin:6px 0 0");
            builder.AddContent(14, redeemBy);
            builder.CloseElement();
        }

        builder.OpenElement(15, "p");
        builder.AddAttribute(16, "class", "muted");
        builder.AddAttribute(17, "style", "margin:6px 0 0");
        builder.AddContent(18, L["discount.auto"]);
        builder.CloseElement();

        builder.CloseElement();
    }

    private string Describe(PendingDiscount d)
    {
        // Example: 15 gives "15" and 12.5 gives "12.5", or "12,5" in a culture that uses a decimal
        // comma.
        var percent = d.Percent.ToString("0.##", CultureInfo.CurrentCulture);
        // Repeating passes Months, or 0 when it is null; any duration other than Repeating or
        // Forever uses the once template.
        return d.Duration switch
        {
            DiscountDuration.Repeating => L.Format("discount.repeating", percent, d.Months.GetValueOrDefault()),
            DiscountDuration.Forever => L.Format("discount.forever", percent),
            _ => L.Format("discount.once", percent),
        };
    }

    /// <summary>
    /// The date is converted to local time and written as the current culture's short date.
    /// </summary>
    private string? RedeemBy(PendingDiscount d)
        => d.RedeemByUtc is { } at
            ? L.Format("discount.redeem_by", at.ToLocalTime().ToString("d", CultureInfo.CurrentCulture))
            : null;
}
