/*
 * Shows a modal dialog with a payment outcome's title and body, and buttons that only raise the
 * parent's callbacks. It holds no state of its own, so closing or refreshing is entirely up to the
 * parent. With Celebrate on, a mark row goes above the title: the brand logo and the tier emblem,
 * joined by a plus when both are present, or a credits marker when neither is and Credits is set.
 * The action row holds either a single primary Close, or a Close plus a Refresh button that the
 * parent disables through Refreshing.
 */
using System.Threading.Tasks;
using Microsoft.AspNetCore.Components;
using MelraNo.Core.Localization;
using MelraNo.Core.Subscriptions;

namespace MelraNo.Ui.Components;

/// <summary>
/// A payment outcome dialog that stays until dismissed. With <see cref="ShowRefresh"/>
/// it also offers a Refresh action next to Close.
/// </summary>
public class PaymentOutcomeModal : ComponentBase
{
    /// <summary>
    /// Title and Body go through AddContent as plain text, so any markup in them is shown literally
    /// rather than interpreted.
    /// </summary>
    [Parameter, EditorRequired] public string Title { get; set; } = "";
    [Parameter, EditorRequired] public string Body { get; set; } = "";

    /// <summary>
    /// Shows a Refresh button next to Close.
    /// </summary>
    [Parameter] public bool ShowRefresh { get; set; }

    /// <summary>
    /// Set by the parent while its refresh runs: the Refresh button is disabled and gets the
    /// is-busy class. It has no effect when ShowRefresh is false.
    /// </summary>
    [Parameter] public bool Refreshing { get; set; }

    /// <summary>
    /// Dresses the dialog up with the brand, the tier emblem or the credits marker.
    /// </summary>
    [Parameter] public bool Celebrate { get; set; }

    /// <summary>
    /// The plan's tier, for the <see cref="RankEmblem"/> shown above the title. Null
    /// renders no emblem.
    /// </summary>
    [Parameter] public TierIdentity? Tier { get; set; }

    /// <summary>
    /// The outcome was a credit pack: with no brand or emblem, credits get a marker.
    /// </summary>
    [Parameter] public bool Credits { get; set; }

    /// <summary>
    /// Shows the brand logo above the title.
    /// </summary>
    [Parameter] public bool Brand { get; set; }

    /// <summary>
    /// True when a tier is set and its emblem has a drawing.
    /// </summary>
    private bool HasEmblem => Tier is not null && RankEmblem.HasDrawing(Tier.Accent);

    /// <summary>
    /// An unbound EventCallback completes without doing anything, so a button whose callback is not
    /// set has no effect.
    /// </summary>
    [Parameter] public EventCallback OnRefresh { get; set; }
    [Parameter] public EventCallback OnClose { get; set; }

    [Inject] private ILocalizer L { get; set; } = null!;

    /// <summary>
    /// These wrappers let EventCallback.Factory bind each click to a method on this component.
    /// </summary>
    private Task Close() => OnClose.InvokeAsync();

    private Task Refresh() => OnRefresh.InvokeAsync();

    protected override void BuildRenderTree(Microsoft.AspNetCore.Components.Rendering.RenderTreeBuilder __builder)
    {
        __builder.OpenElement(0, "div");
        __builder.AddAttribute(1, "class", "modal-backdrop");
        __builder.OpenElement(2, "div");
        __builder.AddAttribute(3, "class", "modal-card" + (Celebrate ? " outcome-celebrate" : ""));
        __builder.AddAttribute(4, "role", "dialog");
        __builder.AddAttribute(5, "aria-modal", "true");
        if (Celebrate)
        {
            // Brand and emblem take precedence, and Credits is looked at only when neither is
            // shown. Nothing is drawn when Celebrate is on but none of the three applies.
            if (Brand || HasEmblem)
            {
                __builder.OpenElement(6, "div");
                __builder.AddAttribute(7, "class", "outcome-marks");
                if (Brand)
                {
                    __builder.AddMarkupContent(8, "<img class=\"outcome-brand\" src=\"_content/MelraNo.Ui/img/melrano-logo.png\" alt=\"IxteTro\">");
                }

                // The plus is placed only between two marks, never beside a single one.
                if (Brand && HasEmblem)
                {
                    __builder.AddMarkupContent(9, "<span class=\"outcome-plus\" aria-hidden=\"true\">+</span>");
                }

                if (HasEmblem)
                {
                    __builder.OpenElement(10, "div");
                    // Tier! relies on HasEmblem having already checked Tier for null; the tier's
                    // TintClass is added as a class on the emblem wrapper.
                    __builder.AddAttribute(11, "class", "outcome-emblem " + Tier!.TintClass);
                    __builder.OpenComponent<RankEmblem>(12);
                    __builder.AddComponentParameter(13, "Tier", Tier);
                    __builder.CloseComponent();
                    __builder.CloseElement();
                }

                __builder.CloseElement();
            }
            else if (Credits)
            {
                // The credits marker is fixed markup, two concentric circles, and depends on no
                // parameter.
                __builder.AddMarkupContent(14, "<div class=\"outcome-emblem outcome-credits\"><svg viewBox=\"0 0 24 24\" aria-hidden=\"true\"><circle cx=\"12\" cy=\"12\" r=\"9\"></circle>\r\n                    <circle cx=\"12\" cy=\"12\" r=\"4.5\" class=\"outcome-credits-core\"></circle></svg></div>");
            }
        }

        __builder.OpenElement(15, "h3");
        __builder.AddAttribute(16, "class", "modal-title");
        __builder.AddContent(17, Title);
        __builder.CloseElement();
        __builder.AddMarkupContent(18, "\r\n        ");
        __builder.OpenElement(19, "p");
        __builder.AddAttribute(20, "class", "modal-body");
        __builder.AddContent(21, Body);
        __builder.CloseElement();
        __builder.AddMarkupContent(22, "\r\n        ");
        __builder.OpenElement(23, "div");
        __builder.AddAttribute(24, "class", "modal-actions");
        // When refresh is offered, Close becomes the secondary button and Refresh takes the
        // primary style.
        if (ShowRefresh)
        {
            __builder.OpenElement(25, "button");
            __builder.AddAttribute(26, "class", "btn");
            __builder.AddAttribute(27, "onclick", EventCallback.Factory.Create<Microsoft.AspNetCore.Components.Web.MouseEventArgs>(this, Close));
            __builder.AddContent(28, L["plans.outcome.close"]);
            __builder.CloseElement();
            __builder.AddMarkupContent(29, "\r\n                ");
            __builder.OpenElement(30, "button");
            __builder.AddAttribute(31, "class", "btn primary" + (Refreshing ? " is-busy" : ""));
            // Disabling the button while Refreshing is true blocks further clicks, so OnRefresh is
            // not raised again until the parent clears the flag.
            __builder.AddAttribute(32, "disabled", Refreshing);
            __builder.AddAttribute(33, "onclick", EventCallback.Factory.Create<Microsoft.AspNetCore.Components.Web.MouseEventArgs>(this, Refresh));
            __builder.AddContent(34, L["plans.outcome.refresh"]);
            __builder.CloseElement();
        }
        else
        {
            // Without refresh, the lone Close takes the primary style.
            __builder.OpenElement(35, "button");
            __builder.AddAttribute(36, "class", "btn primary");
            __builder.AddAttribute(37, "onclick", EventCallback.Factory.Create<Microsoft.AspNetCore.Components.Web.MouseEventArgs>(this, Close));
            __builder.AddContent(38, L["plans.outcome.close"]);
            __builder.CloseElement();
        }

        // These close the action row, the dialog card and the backdrop, in that order.
        __builder.CloseElement();
        __builder.CloseElement();
        __builder.CloseElement();
    }
}
