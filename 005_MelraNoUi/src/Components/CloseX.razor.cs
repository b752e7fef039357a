using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Web;

namespace MelraNo.Ui.Components;

/// <summary>
/// The window's X: a small button with a drawn cross. Colour and the hover
/// change come from <c>.x-btn</c>.
/// </summary>
public class CloseX: ComponentBase
{
    /// <summary>Hover/screen-reader text: the action, which may differ by window.</summary>
    [Parameter, EditorRequired] public string Title { get; set; } = "";
    [Parameter] public EventCallback OnClick { get; set; }
    [Parameter] public bool Disabled { get; set; }
    [Parameter] public string Class { get; set; } = "";

    protected override void BuildRenderTree(Microsoft.AspNetCore.Components.Rendering.RenderTreeBuilder __builder)
    {
        __builder.OpenElement(0, "button");
        __builder.AddAttribute(1, "type", "button");
        // A caller class is appended after x-btn; with an empty Class the value ends in a trailing
        // space, which browsers ignore.
        __builder.AddAttribute(2, "class", "x-btn " + Class);
        __builder.AddAttribute(3, "title", Title);
        // The button holds only the drawn icon, marked aria-hidden, so Title is its only
        // accessible name.
        __builder.AddAttribute(4, "aria-label", Title);
        __builder.AddAttribute(5, "disabled", Disabled);
        __builder.AddAttribute(6, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, OnClick));
        // The stroke uses currentColor, so the cross takes its colour and hover change from the
        // button's text colour in .x-btn.
        __builder.AddMarkupContent(7, "<svg viewBox=\"0 0 12 12\" width=\"12\" height=\"12\" aria-hidden=\"true\"><path d=\"M2 2 L10 10 M10 2 L2 10\" stroke=\"currentColor\" stroke-width=\"2\" stroke-linecap=\"round\" fill=\"none\"></path></svg>");
        __builder.CloseElement();
    }
}
