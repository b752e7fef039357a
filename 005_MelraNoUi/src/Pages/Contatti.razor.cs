/*
 * Renders a support contact form by hand with RenderTreeBuilder and submits it through
 * SupportService. OnInitialized loads diagnostics and a log preview, and may apply a prefill that
 * carries its own attachment excerpt. Form events then write back into component fields. Send
 * awaits the service and either switches the page to a confirmation view or sets an inline error;
 * Reset, reached from the confirmation view, restores the initial field state. While a request is
 * in flight, _sending disables every input and the send button.
 */
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;
using Microsoft.AspNetCore.Components.Web;
using MelraNo.Cloud.Support;
using MelraNo.Core.Localization;
using MelraNo.Ui.Services;
using System.Threading.Tasks;

namespace MelraNo.Ui.Pages;

// Pagina "Contatti / Supporto": categoria, oggetto, messaggio, allegato
// diagnostico opt-in (estratto dei log), versione/ambiente/OS visibili prima
// dell'invio, feedback inline di successo/errore. Invio tramite SupportService.
[Route("/contatti")]
public class Contatti : ComponentBase
{
    [Inject] private SupportService Support { get; set; } = null!;
    [Inject] private ILocalizer L { get; set; } = null!;

    private string _category = SupportService.Categories[0];
    private string _subject = string.Empty;
    private string _message = string.Empty;
    /// <summary>
    /// Starts true, but OnInitialized overwrites it before the first render, so the checkbox
    /// actually starts from DefaultAttach or the prefill.
    /// </summary>
    private bool _attachLog = true;
    /// <summary>
    /// Log preview for the current category as returned by PreviewLog; while null, the attach
    /// checkbox stays hidden unless an override excerpt exists.
    /// </summary>
    private string? _log;
    private string? _overrideExcerpt;   // arriva da →Contatti di un HH
    private bool _sending;
    /// <summary>
    /// When true, BuildRenderTree draws only the confirmation view and returns early, hiding the
    /// form.
    /// </summary>
    private bool _sent;
    /// <summary>
    /// Picks the confirmation text: the variant mentioning an email, or the one without.
    /// </summary>
    private bool _confirmationSent;
    private string? _error;
    private SupportDiagnostics? _diag;

    /// <summary>
    /// Both fields need non-whitespace text: a subject of "   " trims to length 0 and keeps the
    /// send button disabled.
    /// </summary>
    private bool CanSend => _subject.Trim().Length > 0 && _message.Trim().Length > 0;

    // L'allegato è sempre opt-in: nessuna categoria lo preseleziona.
    private static bool DefaultAttach(string category)
    {
        return false;
    }

    /// <summary>
    /// An override excerpt takes priority over the category; otherwise "crash" gets its own label
    /// and every other category uses the bug label.
    /// </summary>
    private string AttachLabelKey() => _overrideExcerpt != null
        ? "contact.log.attach.hh"
        : _category == "crash" ? "contact.log.attach.crash" : "contact.log.attach.bug";

    protected override void BuildRenderTree(RenderTreeBuilder builder)
    {
        builder.OpenElement(0, "h1");
        builder.AddContent(1, L["contact.title"]);
        builder.CloseElement();

        // The confirmation branch uses its own sequence numbers (2–15), so the form's numbers from
        // 16 onward stay stable across both views.
        if (_sent)
        {
            builder.OpenElement(2, "div");
            builder.AddAttribute(3, "class", "card");
            builder.AddAttribute(4, "style", "max-width:640px");

            builder.OpenElement(5, "h2");
            builder.AddAttribute(6, "style", "margin:0 0 10px");
            builder.AddContent(7, L["contact.sent.title"]);
            builder.CloseElement();

            builder.OpenElement(8, "p");
            builder.AddAttribute(9, "class", "muted");
            builder.AddAttribute(10, "style", "margin:0 0 16px;line-height:1.6");
            builder.AddContent(11, L[_confirmationSent ? "contact.sent.body" : "contact.sent.body_no_email"]);
            builder.CloseElement();

            builder.OpenElement(12, "button");
            builder.AddAttribute(13, "class", "btn");
            builder.AddAttribute(14, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, Reset));
            builder.AddContent(15, L["contact.sent.another"]);
            builder.CloseElement();

            builder.CloseElement();
            return;
        }

        builder.OpenElement(16, "div");
        builder.AddAttribute(17, "class", "card");
        builder.AddAttribute(18, "style", "max-width:640px");

        builder.OpenElement(19, "h2");
        builder.AddAttribute(20, "style", "margin:0 0 10px");
        builder.AddContent(21, L["contact.write_us"]);
        builder.CloseElement();

        builder.OpenElement(22, "p");
        builder.AddAttribute(23, "class", "muted");
        builder.AddAttribute(24, "style", "margin:0 0 16px;line-height:1.6");
        builder.AddContent(25, L["contact.intro"]);
        builder.CloseElement();

        // Categoria
        builder.OpenElement(26, "div");
        builder.AddAttribute(27, "class", "bk-field");
        builder.OpenElement(28, "label");
        builder.AddContent(29, L["contact.category"]);
        builder.CloseElement();
        builder.OpenElement(30, "select");
        builder.AddAttribute(31, "class", "input");
        builder.AddAttribute(32, "value", _category);
        builder.AddAttribute(33, "onchange", EventCallback.Factory.Create<ChangeEventArgs>(this, OnCategoryChanged));
        builder.AddAttribute(34, "disabled", _sending);
        // Sequence numbers 35–37 repeat for each option; they identify the source position in the
        // builder, not the item.
        foreach (var c in SupportService.Categories)
        {
            builder.OpenElement(35, "option");
            builder.AddAttribute(36, "value", c);
            builder.AddContent(37, L["contact.category." + c]);
            builder.CloseElement();
        }
        builder.CloseElement();
        builder.CloseElement();

        // Oggetto
        builder.OpenElement(38, "div");
        builder.AddAttribute(39, "class", "bk-field");
        builder.OpenElement(40, "label");
        builder.AddContent(41, L["contact.subject"]);
        builder.CloseElement();
        builder.OpenElement(42, "input");
        builder.AddAttribute(43, "class", "input");
        builder.AddAttribute(44, "type", "text");
        builder.AddAttribute(45, "maxlength", "200");
        builder.AddAttribute(46, "placeholder", L["contact.subject_placeholder"]);
        builder.AddAttribute(47, "disabled", _sending);
        builder.AddAttribute(48, "value", BindConverter.FormatValue(_subject));
        // The binder writes every keystroke into _subject, and SetUpdatesAttributeName marks value
        // as the attribute this event keeps in sync.
        builder.AddAttribute(49, "oninput", EventCallback.Factory.CreateBinder(this, value => _subject = value, _subject));
        builder.SetUpdatesAttributeName("value");
        builder.CloseElement();
        builder.CloseElement();

        // Messaggio
        builder.OpenElement(50, "div");
        builder.AddAttribute(51, "class", "bk-field");
        builder.OpenElement(52, "label");
        builder.AddContent(53, L["contact.message"]);
        builder.CloseElement();
        builder.OpenElement(54, "textarea");
        builder.AddAttribute(55, "class", "input");
        builder.AddAttribute(56, "maxlength", "5000");
        builder.AddAttribute(57, "placeholder", L["contact.message_placeholder"]);
        builder.AddAttribute(58, "style", "min-height:120px;resize:vertical");
        builder.AddAttribute(59, "disabled", _sending);
        builder.AddAttribute(60, "value", BindConverter.FormatValue(_message));
        // Same two-way binding as the subject, writing into _message.
        builder.AddAttribute(61, "oninput", EventCallback.Factory.CreateBinder(this, value => _message = value, _message));
        builder.SetUpdatesAttributeName("value");
        builder.CloseElement();
        builder.CloseElement();

        // Diagnostica
        builder.OpenElement(62, "p");
        builder.AddAttribute(63, "class", "muted");
        builder.AddAttribute(64, "style", "margin:4px 0 12px;font-size:.9em");
        builder.AddContent(65, L["contact.diagnostics"]);
        builder.AddContent(66, ": ");
        // The null-forgiving operator holds because OnInitialized assigns _diag before the first
        // render.
        builder.AddContent(67, _diag!.Version);
        builder.AddContent(68, " · ");
        builder.AddContent(69, _diag.Environment);
        builder.AddContent(70, " · ");
        builder.AddContent(71, _diag.Os);
        builder.CloseElement();

        // Allegato log
        if (_overrideExcerpt != null || (SupportService.HasLog(_category) && _log != null))
        {
            // Shown either for an override excerpt, or when the category supports logs and a
            // preview exists.
            builder.OpenElement(72, "div");
            builder.AddAttribute(73, "style", "margin:0 0 12px");
            builder.OpenElement(74, "label");
            builder.AddAttribute(75, "style", "display:flex;gap:8px;align-items:flex-start;cursor:pointer");
            builder.OpenElement(76, "input");
            builder.AddAttribute(77, "type", "checkbox");
            builder.AddAttribute(78, "checked", _attachLog);
            builder.AddAttribute(79, "onchange", EventCallback.Factory.Create<ChangeEventArgs>(this, OnAttachChanged));
            builder.AddAttribute(80, "disabled", _sending);
            builder.CloseElement();
            builder.OpenElement(81, "span");
            builder.AddContent(82, L[AttachLabelKey()]);
            builder.CloseElement();
            builder.CloseElement();
            if (_overrideExcerpt == null)
            {
                // The disclosure note applies only to the preview log, not to an override excerpt.
                builder.OpenElement(83, "p");
                builder.AddAttribute(84, "class", "muted");
                builder.AddAttribute(85, "style", "font-size:11px;margin:4px 0 0 24px");
                builder.AddContent(86, L["contact.log.disclosure"]);
                builder.CloseElement();
            }
            builder.CloseElement();
        }

        if (_error != null)
        {
            builder.OpenElement(87, "p");
            builder.AddAttribute(88, "style", "margin:0 0 12px;color:var(--danger,#b3261e)");
            builder.AddContent(89, _error);
            builder.CloseElement();
        }

        builder.OpenElement(90, "button");
        builder.AddAttribute(91, "class", "btn primary");
        builder.AddAttribute(92, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, Send));
        // Disabled while sending or while CanSend is false, so Send only runs with non-empty
        // trimmed fields.
        builder.AddAttribute(93, "disabled", _sending || !CanSend);
        builder.AddContent(94, _sending ? L["contact.sending"] : L["contact.send"]);
        builder.CloseElement();

        builder.CloseElement();
    }

    protected override void OnInitialized()
    {
        _diag = Support.Diagnostics();
        _log = Support.PreviewLog(_category);
        _attachLog = DefaultAttach(_category);
        // A prefill replaces category, subject and message, and its Attachment becomes the
        // override excerpt. The checkbox starts checked only when that attachment is non-null, and
        // _log keeps the preview computed above for the first category.
        var prefill = Support.TakePrefill();
        if (prefill != null)
        {
            _category = "bug"; // il contesto HH è un messaggio di supporto: il canale sensato è "bug"
            _subject = prefill.Subject;
            _message = prefill.Message;
            _overrideExcerpt = prefill.Attachment;
            _attachLog = _overrideExcerpt != null;
        }
    }

    private void OnCategoryChanged(ChangeEventArgs e)
    {
        // A null value falls back to the first category.
        _category = e.Value?.ToString() ?? SupportService.Categories[0];
        // Changing category discards a prefilled override excerpt, so any attachment then comes
        // from the new category's preview.
        _overrideExcerpt = null;
        _log = Support.PreviewLog(_category);
        _attachLog = DefaultAttach(_category);
    }

    /// <summary>
    /// Only a boxed true counts as checked; null or any other value unchecks.
    /// </summary>
    private void OnAttachChanged(ChangeEventArgs e) => _attachLog = e.Value is true;

    private async Task Send()
    {
        // Clearing the error and setting _sending before the await lets the render triggered by
        // the await show the sending label with all inputs disabled.
        _error = null;
        _sending = true;
        try
        {
            // The override excerpt is passed alongside the attach flag; subject and message go out
            // trimmed.
            var r = await Support.SendAsync(_subject.Trim(), _message.Trim(), _category, _attachLog, _overrideExcerpt);
            // A result matching none of the cases leaves _sent false and _error null, so the form
            // simply becomes editable again.
            switch (r)
            {
                case SupportSendResult.Accepted ok:
                    _sent = true;
                    _confirmationSent = ok.ConfirmationSent;
                    break;
                case SupportSendResult.RateLimited rl:
                    // A "global" reason formats the contact address into the message; any other
                    // reason formats the per-user cap, e.g. Cap 3 fills placeholder {0} with 3.
                    _error = rl.Reason == "global"
                        ? string.Format(L["contact.error.rate_limited_global"], "supporto@assistenza.example")
                        : string.Format(L["contact.error.rate_limited"], rl.Cap);
                    break;
                case SupportSendResult.Failure f:
                    // Only "unauthorized" and "unavailable" get specific texts; every other code
                    // falls back to the generic error.
                    _error = f.Code switch
                    {
                        "unauthorized" => L["contact.error.unauthorized"],
                        "unavailable" => L["contact.error.unavailable"],
                        _ => L["contact.error.generic"],
                    };
                    break;
            }
        }
        finally
        {
            // Runs even when SendAsync throws, re-enabling the form, though the exception still
            // propagates to the caller.
            _sending = false;
        }
    }

    private void Reset()
    {
        // Returns from the confirmation view to an empty form on the first category, dropping any
        // prefill excerpt and recomputing the default attach state and log preview.
        _sent = false;
        _confirmationSent = false;
        _subject = string.Empty;
        _message = string.Empty;
        _error = null;
        _category = SupportService.Categories[0];
        _overrideExcerpt = null;
        _attachLog = DefaultAttach(_category);
        _log = Support.PreviewLog(_category);
    }
}
