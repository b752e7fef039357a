using System.Threading.Tasks;
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;
using Microsoft.AspNetCore.Components.Web;
using Microsoft.JSInterop;
using MelraNo.Core.Localization;
using MelraNo.Core.Parsing;
using MelraNo.Data;

namespace MelraNo.Ui.Components;

/// <summary>
/// Asks the nickname service to resolve the player's nickname for a room
/// (AccountNicknameService.AskAsync). When that raises a question the page scrolls to
/// the pending questions; otherwise a short notice explains the outcome.
/// </summary>
public class NicknameAskButton : ComponentBase
{
    /// <summary>
    /// The element id the page scrolls to when a question was raised.
    /// </summary>
    public const string QuestionsAnchorId = "nickname-questions";

    [Parameter, EditorRequired] public string PlatformCode { get; set; } = "";

    /// <summary>
    /// The button text. Null uses the localized default text.
    /// </summary>
    [Parameter] public string? Label { get; set; }

    [Inject] private IJSRuntime JS { get; set; } = null!;
    [Inject] private ILocalizer L { get; set; } = null!;
    [Inject] private HandParserRegistry Registry { get; set; } = null!;
    [Inject] private AccountNicknameService Nicknames { get; set; } = null!;

    private bool busy;
    private string? notice;

    /// <summary>
    /// busy disables the button while the service call is pending. If AskAsync throws, busy stays
    /// true and the button stays disabled.
    /// </summary>
    private async Task Ask()
    {
        busy = true;
        notice = null;
        NicknameAskOutcome outcome = await Nicknames.AskAsync(PlatformCode);
        busy = false;
        string room = Registry.Label(PlatformCode);
        // Only the silent and no-hands outcomes explain themselves with a notice; every other
        // outcome clears it, including Asked, where the scroll takes its place.
        notice = outcome switch
        {
            NicknameAskOutcome.CloudSilent => string.Format(L["nickname.ask.cloud_silent"], room),
            NicknameAskOutcome.NoHands => string.Format(L["nickname.ask.no_hands"], room),
            _ => null
        };

        if (outcome == NicknameAskOutcome.Asked)
        {
            // The scroll target only exists if the page renders an element with QuestionsAnchorId.
            await JS.InvokeVoidAsync("melrano.scrollToId", QuestionsAnchorId);
        }
    }

    protected override void BuildRenderTree(RenderTreeBuilder __builder)
    {
        __builder.OpenElement(0, "button");
        __builder.AddAttribute(1, "class", "btn");
        __builder.AddAttribute(2, "disabled", busy);
        __builder.AddAttribute(3, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, Ask));
        __builder.AddContent(4, Label ?? L["nickname.ask.cta"]);
        __builder.CloseElement();
        if (notice != null)
        {
            __builder.OpenElement(5, "p");
            __builder.AddAttribute(6, "class", "muted");
            __builder.AddAttribute(7, "style", "max-width:640px;margin:10px 0 0;flex-basis:100%");
            __builder.AddContent(8, notice);
            __builder.CloseElement();
        }
    }
}
