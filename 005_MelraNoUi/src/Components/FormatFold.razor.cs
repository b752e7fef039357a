using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;
using Microsoft.AspNetCore.Components.Web;
using MelraNo.Core.Hands;
using MelraNo.Data;

namespace MelraNo.Ui.Components;

/// <summary>A collapsible section for one hand format, with its own expand/collapse. The collapsed
/// state persists under <see cref="ConfigKey"/>.</summary>
public class FormatFold : ComponentBase
{
    [Inject] private AppConfig Config { get; set; } = null!;

    /// <summary>Header title.</summary>
    [Parameter, EditorRequired] public string Title { get; set; } = "";

    /// <summary>The format folded; null renders the content inline, without a header.</summary>
    [Parameter, EditorRequired] public HandFormat? Format { get; set; }

    /// <summary>The config key the closed formats are stored under.</summary>
    [Parameter, EditorRequired] public string ConfigKey { get; set; } = "";

    [Parameter] public RenderFragment? ChildContent { get; set; }

    /// <summary>
    /// Label of the format whose stored state was last read; it stops parent re-renders from
    /// resetting a toggle the user just made.
    /// </summary>
    private string? readFor;
    private bool open = true;

    protected override void BuildRenderTree(RenderTreeBuilder builder)
    {
        // Without a format the child content is rendered directly, with no wrapper, header or fold
        // state.
        if (Format is null)
        {
            builder.AddContent(0, ChildContent);
            return;
        }

        builder.OpenElement(1, "div");
        builder.AddAttribute(2, "class", "fmt-fold");

        builder.OpenElement(3, "button");
        builder.AddAttribute(4, "type", "button");
        builder.AddAttribute(5, "class", "fmt-fold-head");
        builder.AddAttribute(6, "aria-expanded", open ? "true" : "false");
        builder.AddAttribute(7, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, Toggle));
        builder.OpenElement(8, "span");
        builder.AddAttribute(9, "class", "fmt-fold-chev");
        builder.AddContent(10, open ? "▾" : "▸");
        builder.CloseElement();
        builder.AddMarkupContent(11, "\r\n            ");
        builder.AddContent(12, Title);
        builder.CloseElement();

        if (open)
            builder.AddContent(13, ChildContent);

        builder.CloseElement();
    }

    /// <summary>A format is expanded unless it was stored as closed; re-read only when the format changes.</summary>
    protected override void OnParametersSet()
    {
        // Formats are keyed by Label, so two formats with the same label share one stored state.
        var key = Format?.Label;
        if (key is null || key == readFor) return;
        readFor = key;
        // Default is open: only formats listed as closed under ConfigKey start collapsed.
        open = !Config.GetClosedFormats(ConfigKey).Contains(key);
    }

    private void Toggle()
    {
        var format = Format;
        if (format is null) return;
        open = !open;
        // Persists the new state right away; the stored flag is "closed", hence the negation.
        Config.SetFormatClosed(ConfigKey, format.Label, !open);
    }
}
