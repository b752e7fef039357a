/*
 * Renders a modal form for first name, last name, a sales-area country and, when the country is
 * IT, a fiscal code, then submits it through BillingService. OnInitialized seeds the fields from
 * the Initial* parameters and picks the starting country. CanSave gates both the save button and
 * Save itself. Save sets busy, which disables every input and both buttons, then maps the
 * service's Ok, Refused or Failure result either to OnSaved or to a localized error line. Cancel
 * and a successful save both clear the typed code before invoking the parent's callback.
 */
namespace MelraNo.Ui.Components;

using System;
using System.Linq;
using System.Threading.Tasks;
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Web;
using MelraNo.Cloud.Subscriptions;
using MelraNo.Core.Diagnostics;
using MelraNo.Core.Localization;
using MelraNo.Core.Subscriptions;

/// <summary>
/// Collects the invoice data (first and last name, destination country and,
/// for Italy, the codice fiscale) and sends it to the billing service.
/// </summary>
public class BillingProfileModal: ComponentBase
{
    [Parameter] public string? InitialCountry { get; set; }
    [Parameter] public string? InitialFirstName { get; set; }
    [Parameter] public string? InitialLastName { get; set; }
    /// <summary>
    /// Only chooses which of two localization keys labels the save button.
    /// </summary>
    [Parameter] public bool ContinuesPurchase { get; set; }
    /// <summary>
    /// Receives a BillingProfile built from the service's Ok reply, not from the typed fields, so
    /// it carries the stored country and names and only the masked form of the code.
    /// </summary>
    [Parameter] public EventCallback<BillingProfile> OnSaved { get; set; }
    [Parameter] public EventCallback OnCancel { get; set; }

    [Inject] private IActivityLog Log { get; set; } = null!;
    [Inject] private BillingService Billing { get; set; } = null!;
    [Inject] private ILocalizer L { get; set; } = null!;

    /// <summary>
    /// This default is overwritten in OnInitialized. At render time the value decides whether the
    /// fiscal code field appears.
    /// </summary>
    private string country = "IT";
    private string firstName = "";
    private string lastName = "";
    /// <summary>
    /// Holds the raw typed text. Normalized, ShowCodeError and CanSave recompute from it on every
    /// access.
    /// </summary>
    private string code = "";
    /// <summary>
    /// Stays true from the start of Save until its finally block, disabling every control. Because
    /// Save returns early while it is set, a click and an Enter press cannot send two requests at
    /// once.
    /// </summary>
    private bool busy;
    /// <summary>
    /// When null, the feedback paragraph is not rendered. Each Save clears it before calling the
    /// service.
    /// </summary>
    private string? error;

    protected override void BuildRenderTree(Microsoft.AspNetCore.Components.Rendering.RenderTreeBuilder __builder)
    {
        __builder.OpenElement(0, "div");
        __builder.AddAttribute(1, "class", "modal-backdrop");
        __builder.OpenElement(2, "div");
        __builder.AddAttribute(3, "class", "modal-card");

        __builder.OpenElement(4, "h3");
        __builder.AddAttribute(5, "class", "modal-title");
        __builder.AddContent(6, L["billing_profile.title"]);
        __builder.CloseElement();
        __builder.AddMarkupContent(7, "\r\n        ");
        __builder.OpenElement(8, "p");
        __builder.AddAttribute(9, "class", "modal-body");
        __builder.AddContent(10, L["billing_profile.intro"]);
        __builder.CloseElement();
        __builder.AddMarkupContent(11, "\r\n        ");

        __builder.OpenElement(12, "div");
        __builder.AddAttribute(13, "class", "bk-field");
        __builder.OpenElement(14, "label");
        __builder.AddContent(15, L["billing_profile.first_name"]);
        __builder.CloseElement();
        __builder.AddMarkupContent(16, "\r\n            ");
        __builder.OpenElement(17, "input");
        __builder.AddAttribute(18, "class", "input");
        __builder.AddAttribute(19, "type", "text");
        // Both name inputs share the BillingName.MaxLength limit, the same type that later
        // normalizes them.
        __builder.AddAttribute(20, "maxlength", BillingName.MaxLength);
        __builder.AddAttribute(21, "autocomplete", "given-name");
        __builder.AddAttribute(22, "spellcheck", "false");
        __builder.AddAttribute(23, "disabled", busy);
        __builder.AddAttribute(24, "value", BindConverter.FormatValue(firstName));
        // Binding on input updates firstName on every keystroke, so CanSave, and with it the save
        // button's disabled state, re-evaluates while the user types. A null value is stored as an
        // empty string.
        __builder.AddAttribute(25, "oninput", EventCallback.Factory.CreateBinder(this, __value => firstName = __value ?? "", firstName));
        __builder.SetUpdatesAttributeName("value");
        __builder.CloseElement();
        __builder.CloseElement();
        __builder.AddMarkupContent(26, "\r\n        ");

        __builder.OpenElement(27, "div");
        __builder.AddAttribute(28, "class", "bk-field");
        __builder.OpenElement(29, "label");
        __builder.AddContent(30, L["billing_profile.last_name"]);
        __builder.CloseElement();
        __builder.AddMarkupContent(31, "\r\n            ");
        __builder.OpenElement(32, "input");
        __builder.AddAttribute(33, "class", "input");
        __builder.AddAttribute(34, "type", "text");
        __builder.AddAttribute(35, "maxlength", BillingName.MaxLength);
        __builder.AddAttribute(36, "autocomplete", "family-name");
        __builder.AddAttribute(37, "spellcheck", "false");
        __builder.AddAttribute(38, "disabled", busy);
        __builder.AddAttribute(39, "value", BindConverter.FormatValue(lastName));
        __builder.AddAttribute(40, "oninput", EventCallback.Factory.CreateBinder(this, __value => lastName = __value ?? "", lastName));
        __builder.SetUpdatesAttributeName("value");
        __builder.CloseElement();
        __builder.CloseElement();
        __builder.AddMarkupContent(41, "\r\n        ");

        __builder.OpenElement(42, "div");
        __builder.AddAttribute(43, "class", "bk-field");
        __builder.OpenElement(44, "label");
        __builder.AddContent(45, L["billing_profile.country"]);
        __builder.CloseElement();
        __builder.AddMarkupContent(46, "\r\n            ");
        __builder.OpenElement(47, "select");
        __builder.AddAttribute(48, "class", "input");
        __builder.AddAttribute(49, "disabled", busy);
        __builder.AddAttribute(50, "value", BindConverter.FormatValue(country));
        // Bound on change. Switching away from IT removes the fiscal code field on the next render
        // but leaves the typed code in place; Save then ignores it.
        __builder.AddAttribute(51, "onchange", EventCallback.Factory.CreateBinder(this, __value => country = __value ?? "", country));
        __builder.SetUpdatesAttributeName("value");
        // Countries yields IT first, then every other SalesArea code ordered by its localized
        // name.
        foreach (var (value, name) in Countries())
        {
            __builder.OpenElement(52, "option");
            __builder.AddAttribute(53, "value", value);
            __builder.AddContent(54, name);
            __builder.CloseElement();
        }
        __builder.CloseElement();
        __builder.CloseElement();

        // The fiscal code field, and its invalid-code message, render only while the selected
        // country is exactly "IT".
        if (country == "IT")
        {
            __builder.OpenElement(55, "div");
            __builder.AddAttribute(56, "class", "bk-field");
            __builder.OpenElement(57, "label");
            __builder.AddContent(58, L["billing_profile.fiscal_code"]);
            __builder.CloseElement();
            __builder.AddMarkupContent(59, "\r\n                ");
            __builder.OpenElement(60, "input");
            __builder.AddAttribute(61, "class", "input");
            __builder.AddAttribute(62, "type", "text");
            __builder.AddAttribute(63, "maxlength", "24");
            __builder.AddAttribute(64, "autocomplete", "off");
            __builder.AddAttribute(65, "spellcheck", "false");
            // The uppercase style changes only how the text is displayed; the code field keeps
            // exactly what was typed.
            __builder.AddAttribute(66, "style", "text-transform:uppercase");
            __builder.AddAttribute(67, "disabled", busy);
            // Enter in this field goes through Save, so it is subject to the same busy and CanSave
            // checks as the button. Any other key returns an already completed task.
            __builder.AddAttribute(68, "onkeydown", EventCallback.Factory.Create<KeyboardEventArgs>(this, e => e.Key == "Enter" ? Save() : Task.CompletedTask));
            __builder.AddAttribute(69, "value", BindConverter.FormatValue(code));
            __builder.AddAttribute(70, "oninput", EventCallback.Factory.CreateBinder(this, __value => code = __value ?? "", code));
            __builder.SetUpdatesAttributeName("value");
            __builder.CloseElement();
            // ShowCodeError stays false until the normalized code reaches 16 characters. For
            // example, with 10 characters typed no message shows, even though the save button is
            // already disabled; with 16 or more and an invalid code, the message appears.
            if (ShowCodeError)
            {
                __builder.OpenElement(71, "span");
                __builder.AddAttribute(72, "class", "muted");
                __builder.AddContent(73, L["billing_profile.fiscal_code.invalid"]);
                __builder.CloseElement();
            }
            __builder.CloseElement();
        }

        __builder.OpenElement(74, "p");
        __builder.AddAttribute(75, "class", "muted");
        __builder.AddAttribute(76, "style", "font-size:11px;margin:0 0 12px");
        __builder.AddContent(77, L["billing_profile.privacy"]);
        __builder.CloseElement();

        // Shows the last refusal or network error until the next Save clears it.
        if (error != null)
        {
            __builder.OpenElement(78, "p");
            __builder.AddAttribute(79, "class", "bk-feedback");
            __builder.AddAttribute(80, "style", "margin:0 0 12px");
            __builder.AddContent(81, error);
            __builder.CloseElement();
        }

        __builder.OpenElement(82, "div");
        __builder.AddAttribute(83, "class", "modal-actions");
        __builder.OpenElement(84, "button");
        __builder.AddAttribute(85, "class", "btn");
        __builder.AddAttribute(86, "disabled", busy);
        __builder.AddAttribute(87, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, Cancel));
        __builder.AddContent(88, L["billing_profile.cancel"]);
        __builder.CloseElement();
        __builder.AddMarkupContent(89, "\r\n            ");
        __builder.OpenElement(90, "button");
        __builder.AddAttribute(91, "class", "btn primary" + (busy ? " is-busy" : ""));
        // Disabled while a request runs or while CanSave is false, so a missing name or an invalid
        // Italian code leaves the button inactive.
        __builder.AddAttribute(92, "disabled", busy || !CanSave);
        __builder.AddAttribute(93, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, Save));
        __builder.AddContent(94, L[ContinuesPurchase ? "billing_profile.save_continue" : "billing_profile.save"]);
        __builder.CloseElement();
        __builder.CloseElement();

        __builder.CloseElement();
        __builder.CloseElement();
    }

    /// <summary>
    /// Runs once before the first render. Later changes to the Initial* parameters therefore do not
    /// reset fields the user has edited.
    /// </summary>
    protected override void OnInitialized()
    {
        // Start on the country already on file, else the current regional
        // setting, else Italy.
        country = SalesArea.Normalize(InitialCountry) is { } known && SalesArea.Contains(known)
            ? known
            : WindowsRegion() ?? "IT";
        // A null initial name becomes an empty string, which the input bindings and
        // BillingName.Normalize then handle.
        firstName = InitialFirstName ?? "";
        lastName = InitialLastName ?? "";
    }

    /// <summary>
    /// Returns the current region's two-letter code in upper case, but only when SalesArea contains
    /// it; otherwise it returns null. An ArgumentException also yields null, so OnInitialized falls
    /// back to IT.
    /// </summary>
    private static string? WindowsRegion()
    {
        try
        {
            var iso = System.Globalization.RegionInfo.CurrentRegion.TwoLetterISORegionName
                .ToUpperInvariant();
            return SalesArea.Contains(iso) ? iso : null;
        }
        catch (ArgumentException) { return null; }
    }

    /// <summary>
    /// Each code is paired with its "country." + code localized name. Sorting keys IT to 0 and
    /// every other code to 1, then orders by name in the current culture ignoring case. For
    /// example, Austria sorts before Germany, but both come after Italy.
    /// </summary>
    private System.Collections.Generic.IEnumerable<(string Code, string Name)> Countries()
        => SalesArea.Codes.Select(c => (Code: c, Name: L["country." + c]))
            .OrderBy(c => c.Code == "IT" ? 0 : 1).ThenBy(c => c.Name,
                StringComparer.CurrentCultureIgnoreCase);

    /// <summary>
    /// Null when FiscalCode.Normalize rejects the text; both ShowCodeError and CanSave treat a null
    /// as not valid.
    /// </summary>
    private string? Normalized => FiscalCode.Normalize(code);

    /// <summary>Complete but not a valid codice fiscale: say so, rather than
    /// leaving the Save button silently dead.</summary>
    private bool ShowCodeError => Normalized is { } normalized
        && normalized.Length >= 16 && !FiscalCode.IsValid(normalized);

    /// <summary>
    /// Both names must survive BillingName.Normalize. The fiscal code is checked only when the
    /// country is IT; every other country ignores it.
    /// </summary>
    private bool CanSave => BillingName.Normalize(firstName) is not null
        && BillingName.Normalize(lastName) is not null
        && (country != "IT" || FiscalCode.IsValid(Normalized));

    private Task Cancel()
    {
        // Only the fiscal code is cleared; names and country stay in the fields.
        code = "";
        return OnCancel.InvokeAsync();
    }

    private async Task Save()
    {
        // This repeats the button's disabled condition for callers that reach Save without the
        // button, such as Enter in the code field, and it turns away re-entry while busy.
        if (busy || !CanSave)
            return;
        busy = true;
        error = null;
        try
        {
            // The code is sent only for IT. For any other country the argument is null, even if
            // text remains in the field.
            var ownCode = country == "IT" ? Normalized : null;
            // The null-forgiving operators rely on CanSave having passed just above, before any
            // await.
            var result = await Billing.SaveProfileAsync(new BillingProfileInput(
                BillingName.Normalize(firstName)!, BillingName.Normalize(lastName)!,
                country, ownCode));
            switch (result)
            {
                // The typed code is cleared first, and only the country is logged, before the
                // parent receives the server's masked version.
                case BillingProfileResult.Ok ok:
                    code = "";
                    Log.Info("Dati per la fattura salvati (paese " + ok.Country + ")");
                    await OnSaved.InvokeAsync(new BillingProfile(
                        ok.Country, ok.FiscalCodeMasked, false, ok.FirstName, ok.LastName,
                        false));
                    break;
                case BillingProfileResult.Refused refused:
                    Log.Warn("Dati per la fattura rifiutati [" + refused.Code + "]");
                    // Three known refusal codes map to specific messages. Any other code is
                    // formatted into the generic refused message; for example, a code of "blocked"
                    // appears inside that template.
                    error = refused.Code switch
                    {
                        "fiscal_code_invalid" => L["billing_profile.fiscal_code.invalid"],
                        "name_required" => L["billing_profile.name.invalid"],
                        "rate_limited" => L["billing_profile.error.rate_limited"],
                        _ => string.Format(L["billing_profile.error.refused"], refused.Code),
                    };
                    break;
                // Every failure shows the same network message. The failure code goes only to the
                // log.
                case BillingProfileResult.Failure failure:
                    Log.Warn("Dati per la fattura non inviati, server non raggiungibile [" + failure.Code + "]");
                    error = L["billing_profile.error.network"];
                    break;
            }
        }
        finally
        {
            // Resets busy even when the service call or OnSaved throws, so the form never stays
            // locked; the exception still propagates.
            busy = false;
        }
    }
}
