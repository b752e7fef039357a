/*
 * Draws the header credit gauge into a hand-built render tree. OnInitializedAsync subscribes to
 * Credits.Changed and then loads the entitlement, which sets shown and unlimited, and the balance.
 * BuildRenderTree uses these to draw nothing, the ∞ badge or the tone-coloured ring, and both
 * views share the open flag for their popover. OnChanged copies Credits.Current and queues
 * RefreshAsync on the renderer, which re-renders and, while there is still no balance, makes one
 * more load. Dispose sets disposed and unsubscribes; RefreshAsync checks disposed before rendering
 * again.
 */
using System.Globalization;
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;
using Microsoft.AspNetCore.Components.Web;
using MelraNo.Cloud.Credits;
using MelraNo.Cloud.Subscriptions;
using MelraNo.Core.Localization;
using MelraNo.Core.Subscriptions;

namespace MelraNo.Ui.Components;

/// <summary>The credit gauge in the header: a ring coloured by tone (<see cref="CreditGaugeRule"/>)
/// whose click opens the recharge panel. Unlimited-analysis accounts get an ∞ badge without the packs
/// link; nothing renders while there is no balance.</summary>
public class CreditRing : ComponentBase, IDisposable
{
    /// <summary>
    /// The stroke-dasharray is this value, so a single dash spans the whole ring and the dash
    /// offset alone decides how much of the arc is visible.
    /// </summary>
    private const double Circumference = 56.548667764616276; // 2π·9, matching the svg track

    [Inject] private ILocalizer L { get; set; } = null!;
    [Inject] private EntitlementService Entitlements { get; set; } = null!;
    /// <summary>
    /// Supplies the balance through GetAsync, Current and the Changed event that OnChanged listens
    /// to.
    /// </summary>
    [Inject] private CreditBalanceService Credits { get; set; } = null!;

    /// <summary>Id of the wrapper element, for in-page anchors.</summary>
    [Parameter] public string? AnchorId { get; set; }

    /// <summary>
    /// Starts true, but until the first load finishes balance is null and unlimited is false, so
    /// the first render draws nothing.
    /// </summary>
    private bool shown = true;
    private bool unlimited;
    private CreditBalance? balance;
    /// <summary>
    /// Whether the popover is open; both views read it, Toggle flips it, and the veil, the packs
    /// link or a lost balance clear it.
    /// </summary>
    private bool open;
    /// <summary>
    /// Stops RefreshAsync from starting a second load while one is still pending.
    /// </summary>
    private bool reloading;
    /// <summary>
    /// Set by Dispose so that a load finishing after removal does not call StateHasChanged.
    /// </summary>
    private bool disposed;

    protected override void BuildRenderTree(RenderTreeBuilder builder)
    {
        // Priority: hidden beats unlimited, and unlimited beats the gauge, so the ∞ badge draws
        // even when there is no balance.
        if (!shown) return;
        if (unlimited)
        {
            RenderUnlimited(builder);
            return;
        }
        if (balance is { } b)
            RenderGauge(builder, b);
    }

    private void RenderUnlimited(RenderTreeBuilder builder)
    {
        // Sequence numbers here (0–27) don't overlap those of RenderGauge (28–78), so the two
        // layouts never share diff positions.
        builder.OpenElement(0, "div");
        builder.AddAttribute(1, "class", "credit-ring-wrap");
        builder.AddAttribute(2, "id", AnchorId);

        builder.OpenElement(3, "button");
        builder.AddAttribute(4, "type", "button");
        builder.AddAttribute(5, "class", "credit-ring cr-unlimited");
        builder.AddAttribute(6, "title", L["credits.unlimited.tip"]);
        builder.AddAttribute(7, "aria-label", L["credits.unlimited.tip"]);
        builder.AddAttribute(8, "aria-expanded", open ? "true" : "false");
        builder.AddAttribute(9, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, Toggle));
        builder.AddMarkupContent(10, "<svg viewBox=\"0 0 24 24\" aria-hidden=\"true\"><path class=\"cr-inf\" d=\"M12 12 C 10 9, 6 9, 6 12 S 10 15, 12 12 S 18 9, 18 12 S 14 15, 12 12 Z\"></path></svg>");
        builder.CloseElement();

        // The veil comes before the panel; a click on the veil closes the popover.
        if (open)
        {
            builder.OpenElement(11, "div");
            builder.AddAttribute(12, "class", "credit-pop-veil");
            builder.AddAttribute(13, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => open = false));
            builder.CloseElement();
            builder.AddMarkupContent(14, "\r\n            ");

            builder.OpenElement(15, "div");
            builder.AddAttribute(16, "class", "credit-pop");
            // Clicks inside the panel stop here and don't bubble to ancestor handlers.
            builder.AddEventStopPropagationAttribute(17, "onclick", true);

            builder.OpenElement(18, "div");
            builder.AddAttribute(19, "class", "credit-pop-total");
            builder.AddContent(20, L["credits.unlimited.title"]);
            builder.CloseElement();
            builder.AddMarkupContent(21, "\r\n                ");

            builder.OpenElement(22, "div");
            builder.AddAttribute(23, "class", "credit-pop-line");
            builder.AddContent(24, L["credits.unlimited.line"]);
            builder.CloseElement();

            // An unlimited account still sees its purchased top-up, but only when a balance has
            // loaded and HasPurchased is true.
            if (balance is { HasPurchased: true } purchased)
            {
                builder.OpenElement(25, "div");
                builder.AddAttribute(26, "class", "credit-pop-line");
                builder.AddContent(27, string.Format(L["credits.purchased"], purchased.Topup));
                builder.CloseElement();
            }

            builder.CloseElement();
        }

        builder.CloseElement();
    }

    private void RenderGauge(RenderTreeBuilder builder, CreditBalance b)
    {
        // Evaluated again at the current UTC time on every render; it gives the tone, the consumed
        // fraction and whether a recharge is pending.
        var gauge = CreditGaugeRule.For(b, DateTime.UtcNow);

        builder.OpenElement(28, "div");
        builder.AddAttribute(29, "class", "credit-ring-wrap");
        builder.AddAttribute(30, "id", AnchorId);

        builder.OpenElement(31, "button");
        builder.AddAttribute(32, "type", "button");
        builder.AddAttribute(33, "class", "credit-ring " + ToneClass(gauge.Tone));
        builder.AddAttribute(34, "title", L["credits.tip"]);
        builder.AddAttribute(35, "aria-label", L["credits.tip"]);
        builder.AddAttribute(36, "aria-expanded", open ? "true" : "false");
        builder.AddAttribute(37, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, Toggle));

        builder.OpenElement(38, "svg");
        builder.AddAttribute(39, "viewBox", "0 0 24 24");
        builder.AddAttribute(40, "aria-hidden", "true");
        // The track always draws; the consumed arc draws only when the rule returns a fraction.
        builder.AddMarkupContent(41, "<circle class=\"cr-track\" cx=\"12\" cy=\"12\" r=\"9\"></circle>");
        if (gauge.ConsumedArc is { } consumed)
        {
            builder.OpenElement(42, "circle");
            builder.AddAttribute(43, "class", "cr-arc");
            builder.AddAttribute(44, "cx", "12");
            builder.AddAttribute(45, "cy", "12");
            builder.AddAttribute(46, "r", "9");
            // Written with the invariant culture: in the current one the double may read "56,5",
            // which is not an SVG length.
            builder.AddAttribute(47, "stroke-dasharray", Circumference.ToString(CultureInfo.InvariantCulture));
            // Example: consumed 0.25 gives an offset of 56.5487 × 0.75 = 42.411, so a quarter of
            // the ring shows; consumed 0 hides the arc and consumed 1 shows the whole ring.
            builder.AddAttribute(48, "stroke-dashoffset", Offset(consumed));
            builder.CloseElement();
        }
        builder.CloseElement();
        builder.CloseElement();

        if (open)
        {
            builder.OpenElement(49, "div");
            builder.AddAttribute(50, "class", "credit-pop-veil");
            builder.AddAttribute(51, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => open = false));
            builder.CloseElement();
            builder.AddMarkupContent(52, "\r\n            ");

            builder.OpenElement(53, "div");
            builder.AddAttribute(54, "class", "credit-pop");
            builder.AddEventStopPropagationAttribute(55, "onclick", true);

            builder.OpenElement(56, "div");
            builder.AddAttribute(57, "class", "credit-pop-total");
            builder.AddContent(58, string.Format(L["credits.total"], b.Total));
            builder.CloseElement();

            // Only one of these three applies: the pending-recharge note wins, then the renewal
            // line when there is a plafond (skipped if RenewalLine returns null), then the
            // plafond-over note when credits remain.
            if (gauge.PendingRecharge)
            {
                builder.OpenElement(59, "div");
                builder.AddAttribute(60, "class", "credit-pop-line");
                builder.AddContent(61, L["credits.pop.recharged"]);
                builder.CloseElement();
            }
            else if (b.Plafond > 0)
            {
                if (RenewalLine(b) is { } renewal)
                {
                    builder.OpenElement(62, "div");
                    builder.AddAttribute(63, "class", "credit-pop-line");
                    builder.AddContent(64, renewal);
                    builder.CloseElement();
                }
            }
            else if (b.Total > 0)
            {
                builder.OpenElement(65, "div");
                builder.AddAttribute(66, "class", "credit-pop-line");
                builder.AddContent(67, L["credits.pop.plafond_over"]);
                builder.CloseElement();
            }

            // Shown in addition to whichever line the chain above chose.
            if (b.HasPurchased)
            {
                builder.OpenElement(68, "div");
                builder.AddAttribute(69, "class", "credit-pop-line");
                builder.AddContent(70, string.Format(L["credits.purchased"], b.Topup));
                builder.CloseElement();
            }

            // Added last when the total is zero or negative, alongside any lines above.
            if (b.Total <= 0)
            {
                builder.OpenElement(71, "div");
                builder.AddAttribute(72, "class", "credit-pop-line");
                builder.AddContent(73, L["credits.block.title"]);
                builder.CloseElement();
            }

            builder.OpenElement(74, "a");
            builder.AddAttribute(75, "class", "bk-link credit-pop-cta");
            // A relative link; clicking it also closes the popover.
            builder.AddAttribute(76, "href", "piani");
            builder.AddAttribute(77, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => open = false));
            builder.AddContent(78, L["credits.cta.packs"]);
            builder.CloseElement();

            builder.CloseElement();
        }

        builder.CloseElement();
    }

    /// <summary>
    /// The subscription happens before the awaits, so a change raised during loading still reaches
    /// OnChanged. The entitlement is read before the balance.
    /// </summary>
    protected override async Task OnInitializedAsync()
    {
        Credits.Changed += OnChanged;
        var entitlement = await Entitlements.GetAsync(forceRefresh: false);
        shown = entitlement.ShowsCredits;
        // Unlimited only when an AI plan exists and its flag is true.
        unlimited = entitlement.AiPlan?.HasUnlimitedAnalyses == true;
        // May be null; RefreshAsync will then retry on the next Changed event.
        balance = await Credits.GetAsync(forceRefresh: false);
    }

    /// <summary>
    /// May run off the renderer's context; InvokeAsync moves the work onto it and the returned task
    /// is discarded.
    /// </summary>
    private void OnChanged()
    {
        // Reads the cached Current value and makes no fetch.
        balance = Credits.Current;
        // No balance any more: close the panel.
        if (balance is null)
            open = false;
        _ = InvokeAsync(RefreshAsync);
    }

    /// <summary>Re-renders; when there is still no balance, retries loading it once so the gauge
    /// doesn't need a reload to appear.</summary>
    private async Task RefreshAsync()
    {
        StateHasChanged();
        // Retries only when the balance is still missing, no load is running and the component is
        // still live.
        if (balance is not null || reloading || disposed) return;
        reloading = true;
        try { balance = await Credits.GetAsync(forceRefresh: false); }
        finally { reloading = false; }
        // A second render to show the balance that was just loaded.
        if (!disposed) StateHasChanged();
    }

    private void Toggle() => open = !open;

    /// <summary>The renewal line — with the granted amount when it reaches the base plafond —
    /// falling back to the purchase-included note, then the bare date.</summary>
    private string? RenewalLine(CreditBalance b)
    {
        // Null when the balance has no period end, which picks the templates without a date below.
        var date = b.PeriodEndUtc is { } p ? Date(p) : null;
        // Example: Plafond 100 and granted 120 with a period end give renew_of(100, 120, date);
        // granted 80 falls through to the purchase or bare-date cases.
        if (b.PlafondGranted is { } granted && granted >= b.Plafond)
            return date is null
                ? string.Format(L["credits.of_plan"], b.Plafond, granted)
                : string.Format(L["credits.renew_of"], b.Plafond, granted, date);
        if (b.HasPurchased)
            return date is null ? string.Format(L["credits.included"], b.Plafond) : string.Format(L["credits.renew_part"], b.Plafond, date);
        // With neither a date nor a purchase, there is no line at all.
        return date is null ? null : string.Format(L["credits.renew_date"], date);
    }

    /// <summary>Stroke-dashoffset for the consumed arc.</summary>
    private static string Offset(double consumed)
        => (Circumference * (1 - consumed)).ToString("0.###", CultureInfo.InvariantCulture);

    /// <summary>Tone → the matching colour class.</summary>
    private static string ToneClass(CreditGaugeTone tone) => tone switch
    {
        CreditGaugeTone.Ok => "cr-green",
        CreditGaugeTone.Caution => "cr-amber",
        CreditGaugeTone.Critical => "cr-red",
        _ => "cr-none",
    };

    /// <summary>Local date as dd/MM/yyyy.</summary>
    private static string? Date(DateTime utc)
        => utc.ToLocalTime().ToString("dd/MM/yyyy", CultureInfo.InvariantCulture);

    /// <summary>
    /// Clears the handler so the service no longer calls into a removed component.
    /// </summary>
    public void Dispose()
    {
        disposed = true;
        Credits.Changed -= OnChanged;
    }
}
