using Microsoft.AspNetCore.Components;
using MelraNo.Core.Localization;

namespace MelraNo.Ui.Components;

/// <summary>
/// Wraps an action the tracker plan does not cover: rendered normally when not
/// blocked, locked (wrapped in an inert span with a hint) when blocked. The lock
/// decision comes from the cascaded tracker-lock state and is decided here once, at
/// the action boundary, instead of being threaded through every call site.
/// </summary>
/// <remarks>
/// Everything <see cref="ChildContent"/> renders is made inert by a wrapping inert
/// span rather than by per-element disabled attributes.
/// </remarks>
public class PaidAction : ComponentBase
{
    [Parameter] public RenderFragment ChildContent { get; set; } = null!;

    /// <summary>
    /// Extra classes appended to the locked wrapper.
    /// </summary>
    [Parameter] public string? Class { get; set; }

    /// <summary>
    /// Pulled from the cascaded tracker-lock state, not a parameter, so call sites
    /// cannot disagree about which plan is in force.
    /// </summary>
    [CascadingParameter(Name = "TrackerBlocked")] private bool Blocked { get; set; }

    [Inject] private ILocalizer L { get; set; } = null!;

    protected override void BuildRenderTree(Microsoft.AspNetCore.Components.Rendering.RenderTreeBuilder __builder)
    {
        // The blocked branch returns early so the child content is never rendered twice.
        if (Blocked)
        {
            __builder.OpenElement(0, "span");
            // When Class is null the concatenation leaves a trailing space, which the class list
            // ignores.
            __builder.AddAttribute(1, "class", "paid-locked " + Class);
            __builder.AddAttribute(2, "title", L["paywall.action_locked"]);
            __builder.OpenElement(3, "span");
            __builder.AddAttribute(4, "class", "paid-locked-inner");
            // The inert attribute on the inner span blocks focus and clicks for everything inside.
            // The title hint sits on the outer span, so it still shows on hover.
            __builder.AddAttribute(5, "inert", "inert");
            __builder.AddContent(6, ChildContent);
            __builder.CloseElement();
            __builder.CloseElement();
            return;
        }
        // When not blocked, ChildContent is rendered with no wrapper element, so the page layout
        // is unchanged.
        __builder.AddContent(7, ChildContent);
    }
}
