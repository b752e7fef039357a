using System.Threading.Tasks;
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Web;
using MelraNo.Core.Localization;

namespace MelraNo.Ui.Components;

/// <summary>
/// The main report action: one button that starts the analysis and shows a
/// busy state while it runs. Compact renders the same action but small, for a
/// list row or dialog footer; the full button carries the trial note under it.
/// </summary>
public class AnalyzeButton: ComponentBase
{
    [Parameter, EditorRequired] public EventCallback OnAnalyze { get; set; }
    [Parameter] public bool Compact { get; set; }
    [Parameter] public bool Disabled { get; set; }
    [Parameter] public bool Busy { get; set; }
    [Parameter] public string? Title { get; set; }

    /// <summary>Free attempts still left; only the full button notes it under.</summary>
    [Parameter] public int? TrialRemaining { get; set; }

    /// <summary>Element id of the action row, so it can be scrolled to.</summary>
    [Parameter] public string? AnchorId { get; set; }

    [Inject] private ILocalizer L { get; set; } = null!;

    protected override void BuildRenderTree(Microsoft.AspNetCore.Components.Rendering.RenderTreeBuilder __builder)
    {
        __builder.OpenElement(0, "div");
        {
            __builder.AddAttribute(1, "class", "analyze-cta");
            __builder.AddAttribute(2, "id", AnchorId);
            __builder.OpenElement(3, "button");
            __builder.AddAttribute(4, "type", "button");
            // The is-busy class is added on top of either size, so the busy styling applies to the
            // compact row button too.
            __builder.AddAttribute(5, "class", (Compact ? "lv-r-analyze" : "btn primary") + " analyze-main" + (Busy ? " is-busy" : ""));
            // Busy also disables the button, so a second click cannot start another run while one
            // is in progress.
            __builder.AddAttribute(6, "disabled", Disabled || Busy);
            // While busy the tooltip gives the busy text instead of the caller's title.
            __builder.AddAttribute(7, "title", Busy ? L["ia.analyze.busy"] : Title);
            __builder.AddAttribute(8, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, RunAsync));
            __builder.AddContent(9, Busy ? L["ia.analyze.busy"] : L["ia.analyze"]);
            __builder.CloseElement();
            if (TrialRemaining is int left)
            {
                if (!Compact)
                {
                    __builder.OpenElement(10, "div");
                    __builder.AddAttribute(11, "class", "analyze-note muted");
                    {
                        // Exactly one gets its own singular string; any other count, including
                        // zero, goes through the plural format, e.g. 3 gives the many-text with 3
                        // filled in.
                        __builder.AddContent(12, left == 1 ? L["ia.trial.left.one"] : string.Format(L["ia.trial.left.many"], left));
                    }
                    __builder.CloseElement();
                }
            }
        }
        __builder.CloseElement();
    }

    private async Task RunAsync()
    {
        // Checks Disabled again, not Busy: the disabled attribute already blocks clicks while
        // busy, and this guards against a click that arrives after Disabled turns true.
        if (!Disabled)
            await OnAnalyze.InvokeAsync();
    }
}
