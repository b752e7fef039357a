/*
 * Renders a hand panel whose header is built by the shared Head fragment. With no Hand, the header
 * is a plain div. With a Hand, the header is a button that flips open, and while open the body
 * hosts HandSummaryView with the supplied Facts, or with facts built from the hand. The header
 * text uses the hand's own id first and the HandId parameter second, followed by MetaContent or
 * Meta.
 */
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;
using Microsoft.AspNetCore.Components.Web;
using MelraNo.Core.Ai;
using MelraNo.Core.Hands;
using MelraNo.Core.Localization;

namespace MelraNo.Ui.Components;

/// <summary>A hand panel: a header titled with the hand id; when a hand is set, the header toggles a
/// summary body that starts collapsed.</summary>
public class HandOnlyPanel : ComponentBase
{
    [Inject] private ILocalizer L { get; set; } = null!;

    /// <summary>
    /// Starts false, so the body is collapsed at first; it is not reset when Hand changes.
    /// </summary>
    private bool open;

    /// <summary>The hand picked, or null for a header without body.</summary>
    [Parameter] public HandModel? Hand { get; set; }

    /// <summary>The hand id used in the header when no hand is set.</summary>
    [Parameter] public string? HandId { get; set; }

    /// <summary>
    /// Optional; when null, the facts are built from Hand on each render of the open body.
    /// </summary>
    [Parameter] public AnalysisStructuralFacts? Facts { get; set; }

    /// <summary>A plain-text header label (ignored when <see cref="MetaContent"/> is set).</summary>
    [Parameter] public string? Meta { get; set; }

    /// <summary>Custom header meta.</summary>
    [Parameter] public RenderFragment? MetaContent { get; set; }

    protected override void BuildRenderTree(RenderTreeBuilder builder)
    {
        builder.OpenElement(0, "div");
        builder.AddAttribute(1, "class", "panel hand-panel");

        // With no hand there is nothing to expand, so the header is a static div without a toggle.
        if (Hand is null)
        {
            builder.OpenElement(2, "div");
            builder.AddAttribute(3, "class", "panel-header");
            builder.AddContent(4, Head);
            builder.CloseElement();
        }
        else
        {
            builder.OpenElement(5, "button");
            builder.AddAttribute(6, "type", "button");
            builder.AddAttribute(7, "class", "panel-header hand-panel-head");
            builder.AddAttribute(8, "aria-expanded", open ? "true" : "false");
            // The tooltip names the action the next click will take.
            builder.AddAttribute(9, "title", open ? L["ia.hand.hide"] : L["ia.hand.show"]);
            builder.AddAttribute(10, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => open = !open));
            builder.AddContent(11, Head);
            builder.AddMarkupContent(12, "\r\n            ");
            builder.AddMarkupContent(13, "<svg class=\"hand-panel-chevron\" viewBox=\"0 0 24 24\" aria-hidden=\"true\"><path d=\"M9 5l7 7-7 7\"></path></svg>");
            builder.CloseElement();

            if (open)
            {
                builder.OpenElement(14, "div");
                builder.AddAttribute(15, "class", "panel-body");
                builder.OpenComponent<HandSummaryView>(16);
                builder.AddComponentParameter(17, "Hand", Hand);
                // With Facts unset, AnalysisStructuralFacts.Build runs again every time the open
                // body renders.
                builder.AddComponentParameter(18, "Facts", Facts ?? AnalysisStructuralFacts.Build(Hand));
                builder.CloseComponent();
                builder.CloseElement();
            }
        }

        builder.CloseElement();
    }

    private RenderFragment Head => builder =>
    {
        builder.AddMarkupContent(19, "\r\n        ");
        builder.AddMarkupContent(20, "<span class=\"panel-header-suit\">&spades;</span>\r\n        ");
        builder.OpenElement(21, "span");
        builder.AddAttribute(22, "class", "panel-title");
        // The id comes from Hand when it is set, otherwise from HandId; when both are null,
        // string.Format inserts an empty string.
        builder.AddContent(23, string.Format(L["ia.reads.hand"], Hand?.HandId ?? HandId));
        builder.CloseElement();
        // MetaContent takes precedence over Meta; with neither set, no meta span is drawn.
        if (MetaContent is { } content)
        {
            builder.OpenElement(24, "span");
            builder.AddAttribute(25, "class", "panel-meta");
            builder.AddContent(26, content);
            builder.CloseElement();
        }
        else if (Meta is { } meta)
        {
            builder.OpenElement(27, "span");
            builder.AddAttribute(28, "class", "panel-meta");
            builder.AddContent(29, meta);
            builder.CloseElement();
        }
    };
}
