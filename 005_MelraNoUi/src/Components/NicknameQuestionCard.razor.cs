/*
 * Renders one nickname question as a card of buttons and passes the player's answer back to the
 * parent. A confirmation with exactly one candidate becomes a yes/no pair that raises OnChoose
 * with that candidate's nickname or raises OnNone. Every other question lists one button per
 * candidate, each raising OnChoose with its own nickname, followed by a button raising OnNone. The
 * card keeps no state: ChosenFiles only switches which localized texts are shown, and the room
 * name is the parser registry's label for the question's platform code.
 */
using System.Linq;
using Microsoft.AspNetCore.Components;
using MelraNo.Core.Localization;
using MelraNo.Core.Parsing;
using MelraNo.Core.Players;
using MelraNo.Data;

namespace MelraNo.Ui.Components;

/// <summary>
/// One ambiguity (<see cref="NicknameQuestion"/>) rendered as buttons: a yes/no question
/// when there is a single candidate to confirm, otherwise a choice among several. What
/// a choice does is up to the caller, through <see cref="OnChoose"/> and
/// <see cref="OnNone"/>.
/// </summary>
public class NicknameQuestionCard : ComponentBase
{
    /// <summary>
    /// Switches the card's wording from the whole folder to the chosen files.
    /// </summary>
    [Parameter] public bool ChosenFiles { get; set; }

    /// <summary>
    /// Dereferenced without a null check on every render, so the parent must always supply it.
    /// </summary>
    [Parameter, EditorRequired] public NicknameQuestion Question { get; set; } = null!;
    /// <summary>
    /// Receives the chosen nickname as entered in the candidate. A callback left unbound makes the
    /// choice buttons do nothing.
    /// </summary>
    [Parameter] public EventCallback<string> OnChoose { get; set; }
    [Parameter] public EventCallback OnNone { get; set; }

    [Inject] private HandParserRegistry Registry { get; set; } = null!;
    [Inject] private ILocalizer L { get; set; } = null!;

    /// <summary>
    /// Looked up again at each use, so one render can call the registry more than once.
    /// </summary>
    private string Room => Registry.Label(Question.PlatformCode);

    protected override void BuildRenderTree(Microsoft.AspNetCore.Components.Rendering.RenderTreeBuilder __builder)
    {
        __builder.OpenElement(0, "div");
        __builder.AddAttribute(1, "class", "card");
        __builder.AddAttribute(2, "style", "border-color:var(--amber);margin-bottom:14px");
        // Both conditions are required. A confirmation with zero or several candidates, or a
        // non-confirmation with one candidate, falls through to the list of choices.
        if (Question.IsConfirmation && Question.Candidates.Count == 1)
        {
            // Captured by both button handlers below; the yes button answers with this nickname.
            HeroSighting hero = Question.Candidates[0];
            __builder.OpenElement(3, "div");
            __builder.AddAttribute(4, "style", "font-weight:600;margin-bottom:4px");
            __builder.AddContent(5, string.Format(L["nickname.confirm.title"], Room, hero.Nickname));
            __builder.CloseElement();
            __builder.AddMarkupContent(6, "\r\n        ");
            __builder.OpenElement(7, "p");
            __builder.AddAttribute(8, "class", "muted");
            __builder.AddAttribute(9, "style", "max-width:640px;margin:0 0 10px");
            // The localized body receives the room as {0}, the nickname as {1} and the candidate's
            // hand count as {2}.
            __builder.AddContent(10, string.Format(L["nickname.confirm.body"], Room, hero.Nickname, hero.Hands));
            __builder.CloseElement();
            __builder.AddMarkupContent(11, "\r\n        ");
            __builder.OpenElement(12, "div");
            __builder.AddAttribute(13, "style", "display:flex;gap:8px;flex-wrap:wrap");
            __builder.OpenElement(14, "button");
            __builder.AddAttribute(15, "class", "btn primary");
            __builder.AddAttribute(16, "onclick", EventCallback.Factory.Create<Microsoft.AspNetCore.Components.Web.MouseEventArgs>(this, () => OnChoose.InvokeAsync(hero.Nickname)));
            __builder.AddContent(17, L["nickname.confirm.yes"]);
            __builder.CloseElement();
            __builder.AddMarkupContent(18, "\r\n            ");
            __builder.OpenElement(19, "button");
            __builder.AddAttribute(20, "class", "btn");
            __builder.AddAttribute(21, "onclick", EventCallback.Factory.Create<Microsoft.AspNetCore.Components.Web.MouseEventArgs>(this, () => OnNone.InvokeAsync()));
            __builder.AddContent(22, L["nickname.confirm.no"]);
            __builder.CloseElement();
            __builder.CloseElement();
        }
        else
        {
            __builder.OpenElement(23, "div");
            __builder.AddAttribute(24, "style", "font-weight:600;margin-bottom:4px");
            __builder.AddContent(25, string.Format(L["nickname.question.title"], Room));
            __builder.CloseElement();
            __builder.AddMarkupContent(26, "\r\n        ");
            __builder.OpenElement(27, "p");
            __builder.AddAttribute(28, "class", "muted");
            __builder.AddAttribute(29, "style", "max-width:640px;margin:0 0 10px");
            // ChosenFiles picks between two body texts, both given the room as their only
            // argument.
            __builder.AddContent(30, string.Format(ChosenFiles ? L["nickname.question.body_files"] : L["nickname.question.body_folder"], Room));
            __builder.CloseElement();
            __builder.AddMarkupContent(31, "\r\n        ");
            __builder.OpenElement(32, "div");
            __builder.AddAttribute(33, "style", "display:flex;gap:8px;flex-wrap:wrap");
            foreach (HeroSighting candidate in Question.Candidates)
            {
                // Copied into a local so each button's handler captures its own candidate's
                // nickname.
                string nickname = candidate.Nickname;
                __builder.OpenElement(34, "button");
                __builder.AddAttribute(35, "class", "btn primary");
                __builder.AddAttribute(36, "onclick", EventCallback.Factory.Create<Microsoft.AspNetCore.Components.Web.MouseEventArgs>(this, () => OnChoose.InvokeAsync(nickname)));
                // The button text formats the nickname as {0} and the hand count as {1}.
                __builder.AddContent(37, string.Format(L["nickname.question.option"], candidate.Nickname, candidate.Hands));
                __builder.CloseElement();
            }

            // Rendered even when Candidates is empty, so the card can always be answered with
            // none.
            __builder.OpenElement(38, "button");
            __builder.AddAttribute(39, "class", "btn");
            __builder.AddAttribute(40, "onclick", EventCallback.Factory.Create<Microsoft.AspNetCore.Components.Web.MouseEventArgs>(this, () => OnNone.InvokeAsync()));
            __builder.AddContent(41, L["nickname.question.none"]);
            __builder.CloseElement();
            __builder.CloseElement();
        }

        __builder.OpenElement(42, "p");
        __builder.AddAttribute(43, "class", "muted");
        __builder.AddAttribute(44, "style", "margin:10px 0 0;font-size:12px");
        // The closing note appears under either layout and is again switched by ChosenFiles.
        __builder.AddContent(45, ChosenFiles ? L["nickname.question.note_files"] : L["nickname.question.note"]);
        __builder.CloseElement();
        __builder.CloseElement();
    }
}
