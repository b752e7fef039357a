/*
 * Runs a sign-in card with five steps kept in `mode`: login, sign-up, sign-up code confirmation,
 * reset request by email, and reset completion with code plus new password. `BuildRenderTree`
 * draws the fields and buttons for the current step from the component's own fields. Button clicks
 * and the Enter key reach the `Do*` methods through `Submit`, which picks one by `mode`. Each
 * `Do*` method sets `busy`, awaits one `AuthService` call, and then sets `message`, `messageOk`
 * and possibly a new `mode`. `OnInitialized` reads a one-off account-closure receipt to build a
 * notice and loads remembered emails. A successful login, sign-up or confirmation records the
 * email in `RecentLogins`.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net;
using System.Threading.Tasks;
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;
using Microsoft.AspNetCore.Components.Web;
using MelraNo.Cloud.Accounts;
using MelraNo.Cloud.Auth;
using MelraNo.Core.Localization;
using MelraNo.Ui.Localization;

namespace MelraNo.Ui.Layout;

/// Accesso a IxteTro: autenticazione via AuthService, con email + password, conferma codice per i
/// nuovi account, reimpostazione in due passi (email, poi codice + nuova password).
///
/// Le email già usate vengono ricordate sul dispositivo (RecentLogins): suggerite al prossimo accesso in
/// un elenco a tendina del browser.
public class LoginGate : ComponentBase
{
    private enum Mode { Login, SignUp, ConfirmSignup, ForgotEmail, ForgotOtp }

    /// <summary>
    /// The current step of the flow. It selects the fields, the buttons, the `Title` and the method
    /// `Submit` calls, and it only changes inside `SwitchMode` and the `Do*` methods.
    /// </summary>
    private Mode mode = Mode.Login;
    /// <summary>
    /// Shared by every step and not cleared by `SwitchMode`, so an email typed in one step carries
    /// over to the next. `ConfirmSignup` and `ForgotOtp` send this same email along with the code.
    /// </summary>
    private string email = "", password = "", otp = "", attributionCode = "", newPassword = "";
    private bool termsAccepted;
    /// <summary>
    /// Feedback line under the form. It is rendered only when non-empty, and `messageOk` picks its
    /// colour through `MsgColor`.
    /// </summary>
    private string message;
    private bool messageOk;
    /// <summary>
    /// Set true across each awaited `AuthService` call and false after it. It disables every input,
    /// the checkbox and every button, so a second request cannot start while one is pending.
    /// </summary>
    private bool busy;

    /// Avviso di account chiuso (recesso o cancellazione), mostrato una volta dopo la chiusura.
    private string closureTitle;
    /// <summary>
    /// Set only in `OnInitialized`. Its being non-null is what makes the closure banner render, and
    /// `closureTitle` is always set in the same branch.
    /// </summary>
    private string closureNotice;

    /// Esito della verifica del codice, mostrato già sotto il campo (non si aspetta il submit). Un codice
    /// in verifica non è un esito: sparisce se il campo cambia. null quando non ci sono azioni.
    private string codeNote;
    /// <summary>
    /// True paints `codeNote` green, false paints it bordeaux.
    /// </summary>
    private bool codeNoteOk;
    /// <summary>
    /// The trimmed attribution code that last received a check result, or null. `CheckCode` skips
    /// values equal to it, and `ForgetCodeCheck` clears it when the trimmed field no longer
    /// matches.
    /// </summary>
    private string codeChecked;

    [Inject] private RecentLogins Recent { get; set; }
    [Inject] private AccountClosureNotice Closure { get; set; }

    [Inject] private ILocalizer L { get; set; }
    [Inject] private AuthService Auth { get; set; }

    /// <summary>
    /// Starts as an empty array rather than null, so the `recentEmails.Count` test in the render
    /// never meets null.
    /// </summary>
    private IReadOnlyList<string> recentEmails = Array.Empty<string>();

    /// <summary>
    /// Sequence numbers are fixed per call site because Blazor's diff matches frames across renders
    /// by them. A new element needs its own constant number, and the `option` frames inside the
    /// loop reuse 36 and 37 for every item.
    /// </summary>
    protected override void BuildRenderTree(RenderTreeBuilder builder)
    {
        builder.OpenElement(0, "div");
        builder.AddAttribute(1, "class", "login-gate");
        builder.OpenElement(2, "div");
        builder.AddAttribute(3, "class", "card login-card");

        // Appears only when `OnInitialized` consumed a closure receipt that carried a withdrawal
        // time or a purge date.
        if (closureNotice != null)
        {
            builder.OpenElement(4, "div");
            builder.AddAttribute(5, "class", "login-closure");
            builder.AddMarkupContent(6, "<span class=\"login-closure-ico\">&#10003;</span>");
            builder.OpenElement(7, "div");
            builder.OpenElement(8, "p");
            builder.AddAttribute(9, "class", "login-closure-title");
            builder.AddContent(10, closureTitle);
            builder.CloseElement();
            builder.OpenElement(12, "p");
            builder.AddAttribute(13, "class", "login-closure-body");
            builder.AddContent(14, closureNotice);
            builder.CloseElement();
            builder.CloseElement();
            builder.CloseElement();
        }

        builder.AddMarkupContent(15, "<div class=\"login-brand\"><img class=\"login-mark\" src=\"_content/MelraNo.Ui/img/melrano-logo.png\" alt=\"IxteTro\">"
                                     + "<span class=\"login-name\">IxteTro</span></div>");

        builder.OpenElement(16, "div");
        builder.AddAttribute(17, "style", "margin-bottom:10px");
        builder.OpenElement(18, "h2");
        builder.AddAttribute(19, "style", "margin:0");
        builder.AddContent(20, Title);
        builder.CloseElement();
        builder.CloseElement();

        // Login and sign-up share the email and password inputs. Sign-up adds the attribution
        // code, the terms checkbox and the legal notices below them.
        if (mode is Mode.Login or Mode.SignUp)
        {
            // The datalist of remembered emails is offered only on the login step, and only when
            // at least one email is stored.
            bool showRecent = mode == Mode.Login && recentEmails.Count > 0;

            builder.OpenElement(21, "div");
            builder.AddAttribute(22, "class", "bk-field");
            builder.OpenElement(23, "label");
            builder.AddContent(24, L["login.email"]);
            builder.CloseElement();
            builder.OpenElement(26, "input");
            builder.AddAttribute(27, "class", "input");
            builder.AddAttribute(28, "type", "email");
            builder.AddAttribute(29, "disabled", busy);
            // Login uses `username` and `current-password` so the browser offers saved
            // credentials. Sign-up uses `email` and `new-password` instead.
            builder.AddAttribute(30, "autocomplete", mode == Mode.Login ? "username" : "email");
            // A null value leaves the `list` attribute out of the markup, so the input is not
            // linked to a datalist that is not rendered.
            builder.AddAttribute(31, "list", showRecent ? "login-recent" : null);
            builder.AddAttribute(32, "value", BindConverter.FormatValue(email));
            // `CreateBinder` writes each keystroke into `email`. `SetUpdatesAttributeName` then
            // marks `value` as the attribute this event updates, which is the same pairing that
            // `@bind` produces.
            builder.AddAttribute(33, "oninput", EventCallback.Factory.CreateBinder(this, v => email = v, email));
            builder.SetUpdatesAttributeName("value");
            builder.CloseElement();
            if (showRecent)
            {
                builder.OpenElement(34, "datalist");
                builder.AddAttribute(35, "id", "login-recent");
                foreach (string recent in recentEmails)
                {
                    builder.OpenElement(36, "option");
                    builder.AddAttribute(37, "value", recent);
                    builder.CloseElement();
                }
                builder.CloseElement();
            }
            builder.CloseElement();

            builder.OpenElement(39, "div");
            builder.AddAttribute(40, "class", "bk-field");
            builder.OpenElement(41, "label");
            builder.AddContent(42, L["login.password"]);
            builder.CloseElement();
            builder.OpenElement(44, "input");
            builder.AddAttribute(45, "class", "input");
            builder.AddAttribute(46, "type", "password");
            builder.AddAttribute(47, "disabled", busy);
            builder.AddAttribute(48, "autocomplete", mode == Mode.Login ? "current-password" : "new-password");
            // Enter in the password field runs `Submit`, which calls `DoLogin` or `DoSignUp`
            // depending on the step.
            builder.AddAttribute(49, "onkeydown", EventCallback.Factory.Create<KeyboardEventArgs>(this, e => e.Key == "Enter" ? Submit() : Task.CompletedTask));
            builder.AddAttribute(50, "value", BindConverter.FormatValue(password));
            builder.AddAttribute(51, "oninput", EventCallback.Factory.CreateBinder(this, v => password = v, password));
            builder.SetUpdatesAttributeName("value");
            builder.CloseElement();
            builder.CloseElement();

            if (mode == Mode.SignUp)
            {
                builder.OpenElement(52, "div");
                builder.AddAttribute(53, "class", "bk-field");
                builder.OpenElement(54, "label");
                builder.AddContent(55, L["login.attribution.label"]);
                builder.CloseElement();
                builder.OpenElement(57, "input");
                builder.AddAttribute(58, "class", "input");
                builder.AddAttribute(59, "type", "text");
                builder.AddAttribute(60, "disabled", busy);
                // The code is checked when the field loses focus, not on every keystroke.
                builder.AddAttribute(61, "onblur", EventCallback.Factory.Create<FocusEventArgs>(this, CheckCode));
                builder.AddAttribute(62, "onkeydown", EventCallback.Factory.Create<KeyboardEventArgs>(this, e => e.Key == "Enter" ? Submit() : Task.CompletedTask));
                builder.AddAttribute(63, "value", BindConverter.FormatValue(attributionCode));
                // Each edit stores the new text and then calls `ForgetCodeCheck`, so a note left
                // from a different code is removed at once.
                builder.AddAttribute(64, "oninput", EventCallback.Factory.CreateBinder(this, v => { attributionCode = v; ForgetCodeCheck(); }, attributionCode));
                builder.SetUpdatesAttributeName("value");
                builder.CloseElement();
                // The check result appears under the field before submission. `codeNote` is null
                // while no result applies to the current text.
                if (codeNote != null)
                {
                    builder.OpenElement(65, "span");
                    builder.AddAttribute(66, "style", "color:" + (codeNoteOk ? "var(--green)" : "var(--bordeaux)"));
                    builder.AddContent(67, codeNote);
                    builder.CloseElement();
                }
                builder.OpenElement(68, "span");
                builder.AddAttribute(69, "class", "muted");
                builder.AddContent(70, L["login.attribution.hint"]);
                builder.CloseElement();
                builder.CloseElement();

                (string termsBefore, string termsAfter) = LegalTexts.SplitAroundLink(L["login.terms.checkbox"]);
                (string privacyBefore, string privacyAfter) = LegalTexts.SplitAroundLink(L["login.privacy.notice"]);

                // The two `SplitAroundLink` results are placed on either side of the terms and
                // privacy anchors. The surrounding sentences come from one template each, while
                // the link text comes from its own key.
                builder.OpenElement(71, "div");
                builder.AddAttribute(72, "style", "margin:2px 0 10px");
                builder.OpenElement(73, "label");
                builder.AddAttribute(74, "style", "display:flex;gap:8px;align-items:flex-start;cursor:pointer");
                builder.OpenElement(75, "input");
                builder.AddAttribute(76, "type", "checkbox");
                builder.AddAttribute(77, "checked", termsAccepted);
                builder.AddAttribute(78, "disabled", busy);
                // Any value that is not a boxed `true` counts as unchecked. `DoSignUp` refuses to
                // call the service until this flag is set.
                builder.AddAttribute(79, "onchange", EventCallback.Factory.Create<ChangeEventArgs>(this, e => termsAccepted = e.Value is bool on && on));
                builder.CloseElement();
                builder.OpenElement(81, "span");
                builder.AddContent(82, termsBefore);
                builder.OpenElement(83, "a");
                builder.AddAttribute(84, "href", LegalTexts.TermsUrl(L.Current));
                builder.AddContent(85, L["login.terms.link"]);
                builder.CloseElement();
                builder.AddContent(86, termsAfter);
                builder.CloseElement();
                builder.CloseElement();

                builder.OpenElement(88, "p");
                builder.AddAttribute(89, "class", "muted");
                builder.AddAttribute(90, "style", "font-size:11px;margin:6px 0 0 24px");
                builder.AddContent(91, L["login.consumer_notice"]);
                builder.CloseElement();

                builder.OpenElement(93, "p");
                builder.AddAttribute(94, "class", "muted");
                builder.AddAttribute(95, "style", "font-size:11px;margin:4px 0 0 24px");
                builder.AddContent(96, privacyBefore);
                builder.OpenElement(97, "a");
                builder.AddAttribute(98, "href", LegalTexts.PrivacyUrl(L.Current));
                builder.AddContent(99, L["login.privacy.link"]);
                builder.CloseElement();
                builder.AddContent(100, privacyAfter);
                builder.CloseElement();

                builder.OpenElement(102, "p");
                builder.AddAttribute(103, "class", "muted");
                builder.AddAttribute(104, "style", "font-size:11px;margin:4px 0 0 24px");
                builder.AddContent(105, L["login.sales_area"]);
                builder.CloseElement();
                builder.CloseElement();
            }
        }
        else if (mode == Mode.ForgotEmail)
        {
            // Reset, first step: only the email is asked for, and Enter sends the reset code
            // through `DoSendReset`.
            builder.OpenElement(106, "p");
            builder.AddAttribute(107, "class", "muted");
            builder.AddAttribute(108, "style", "margin:0 0 10px");
            builder.AddContent(109, L["login.forgot.hint"]);
            builder.CloseElement();

            builder.OpenElement(111, "div");
            builder.AddAttribute(112, "class", "bk-field");
            builder.OpenElement(113, "label");
            builder.AddContent(114, L["login.email"]);
            builder.CloseElement();
            builder.OpenElement(116, "input");
            builder.AddAttribute(117, "class", "input");
            builder.AddAttribute(118, "type", "email");
            builder.AddAttribute(119, "disabled", busy);
            builder.AddAttribute(120, "autocomplete", "username");
            builder.AddAttribute(121, "onkeydown", EventCallback.Factory.Create<KeyboardEventArgs>(this, e => e.Key == "Enter" ? Submit() : Task.CompletedTask));
            builder.AddAttribute(122, "value", BindConverter.FormatValue(email));
            builder.AddAttribute(123, "oninput", EventCallback.Factory.CreateBinder(this, v => email = v, email));
            builder.SetUpdatesAttributeName("value");
            builder.CloseElement();
            builder.CloseElement();
        }
        else if (mode == Mode.ConfirmSignup)
        {
            // The template is rendered as raw markup, so the email is HTML-encoded first.
            // Characters typed into the email field then show as text instead of being parsed as
            // tags.
            builder.OpenElement(124, "p");
            builder.AddAttribute(125, "class", "bk-feedback");
            builder.AddAttribute(126, "style", "color:var(--green);margin:0 0 10px");
            builder.AddContent(127, new MarkupString(string.Format(L["login.confirm.hint"], WebUtility.HtmlEncode(email))));
            builder.CloseElement();

            builder.OpenElement(129, "div");
            builder.AddAttribute(130, "class", "bk-field");
            builder.OpenElement(131, "label");
            builder.AddContent(132, L["login.otp.label"]);
            builder.CloseElement();
            builder.OpenElement(134, "input");
            builder.AddAttribute(135, "class", "input");
            builder.AddAttribute(136, "type", "text");
            builder.AddAttribute(137, "inputmode", "numeric");
            builder.AddAttribute(138, "autocomplete", "one-time-code");
            builder.AddAttribute(139, "disabled", busy);
            builder.AddAttribute(140, "onkeydown", EventCallback.Factory.Create<KeyboardEventArgs>(this, e => e.Key == "Enter" ? Submit() : Task.CompletedTask));
            builder.AddAttribute(141, "value", BindConverter.FormatValue(otp));
            builder.AddAttribute(142, "oninput", EventCallback.Factory.CreateBinder(this, v => otp = v, otp));
            builder.SetUpdatesAttributeName("value");
            builder.CloseElement();
            builder.CloseElement();
        }
        else
        {
            // The only step left here is `ForgotOtp`. It uses the same encoded-email hint pattern,
            // then shows the code and new-password fields.
            builder.OpenElement(143, "p");
            builder.AddAttribute(144, "class", "muted");
            builder.AddAttribute(145, "style", "margin:0 0 10px");
            builder.AddContent(146, new MarkupString(string.Format(L["login.otp.hint"], WebUtility.HtmlEncode(email))));
            builder.CloseElement();

            builder.OpenElement(148, "div");
            builder.AddAttribute(149, "class", "bk-field");
            builder.OpenElement(150, "label");
            builder.AddContent(151, L["login.otp.label"]);
            builder.CloseElement();
            builder.OpenElement(153, "input");
            builder.AddAttribute(154, "class", "input");
            builder.AddAttribute(155, "type", "text");
            builder.AddAttribute(156, "inputmode", "numeric");
            builder.AddAttribute(157, "autocomplete", "one-time-code");
            builder.AddAttribute(158, "disabled", busy);
            // In this step only the new-password field submits on Enter, and the code field has no
            // key handler.
            builder.AddAttribute(159, "value", BindConverter.FormatValue(otp));
            builder.AddAttribute(160, "oninput", EventCallback.Factory.CreateBinder(this, v => otp = v, otp));
            builder.SetUpdatesAttributeName("value");
            builder.CloseElement();
            builder.CloseElement();

            builder.OpenElement(162, "div");
            builder.AddAttribute(163, "class", "bk-field");
            builder.OpenElement(164, "label");
            builder.AddContent(165, L["login.newpassword"]);
            builder.CloseElement();
            builder.OpenElement(167, "input");
            builder.AddAttribute(168, "class", "input");
            builder.AddAttribute(169, "type", "password");
            builder.AddAttribute(170, "autocomplete", "new-password");
            builder.AddAttribute(171, "disabled", busy);
            builder.AddAttribute(172, "onkeydown", EventCallback.Factory.Create<KeyboardEventArgs>(this, e => e.Key == "Enter" ? Submit() : Task.CompletedTask));
            builder.AddAttribute(173, "value", BindConverter.FormatValue(newPassword));
            builder.AddAttribute(174, "oninput", EventCallback.Factory.CreateBinder(this, v => newPassword = v, newPassword));
            builder.SetUpdatesAttributeName("value");
            builder.CloseElement();
            builder.CloseElement();
        }

        if (!string.IsNullOrEmpty(message))
        {
            builder.OpenElement(175, "p");
            builder.AddAttribute(176, "class", "bk-feedback");
            builder.AddAttribute(177, "style", "color:" + MsgColor);
            builder.AddContent(178, message);
            builder.CloseElement();
        }

        builder.OpenElement(179, "div");
        builder.AddAttribute(180, "style", "display:flex;gap:10px;align-items:center;margin-top:6px;flex-wrap:wrap");
        // Each step gets its own primary action plus navigation buttons. Every navigation button
        // goes through `SwitchMode`, so the feedback message is cleared on the way.
        switch (mode)
        {
            case Mode.Login:
                builder.OpenElement(181, "button");
                builder.AddAttribute(182, "class", "btn primary");
                builder.AddAttribute(183, "disabled", busy);
                builder.AddAttribute(184, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, DoLogin));
                builder.AddContent(185, L["login.btn.login"]);
                builder.CloseElement();
                builder.OpenElement(187, "button");
                builder.AddAttribute(188, "class", "btn");
                builder.AddAttribute(189, "disabled", busy);
                builder.AddAttribute(190, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => SwitchMode(Mode.SignUp)));
                builder.AddContent(191, L["login.btn.to_signup"]);
                builder.CloseElement();
                builder.OpenElement(193, "button");
                builder.AddAttribute(194, "class", "btn");
                builder.AddAttribute(195, "disabled", busy);
                builder.AddAttribute(196, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => SwitchMode(Mode.ForgotEmail)));
                builder.AddContent(197, L["login.btn.forgot"]);
                builder.CloseElement();
                break;
            case Mode.SignUp:
                builder.OpenElement(198, "button");
                builder.AddAttribute(199, "class", "btn primary");
                builder.AddAttribute(200, "disabled", busy);
                builder.AddAttribute(201, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, DoSignUp));
                builder.AddContent(202, L["login.btn.signup"]);
                builder.CloseElement();
                builder.OpenElement(204, "button");
                builder.AddAttribute(205, "class", "btn");
                builder.AddAttribute(206, "disabled", busy);
                builder.AddAttribute(207, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => SwitchMode(Mode.Login)));
                builder.AddContent(208, L["login.btn.to_login"]);
                builder.CloseElement();
                break;
            case Mode.ConfirmSignup:
                builder.OpenElement(209, "button");
                builder.AddAttribute(210, "class", "btn primary");
                builder.AddAttribute(211, "disabled", busy);
                builder.AddAttribute(212, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, DoConfirmSignup));
                builder.AddContent(213, L["login.btn.confirm"]);
                builder.CloseElement();
                builder.OpenElement(215, "button");
                builder.AddAttribute(216, "class", "btn");
                builder.AddAttribute(217, "disabled", busy);
                builder.AddAttribute(218, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, DoResendCode));
                builder.AddContent(219, L["login.btn.resend"]);
                builder.CloseElement();
                builder.OpenElement(221, "button");
                builder.AddAttribute(222, "class", "btn");
                builder.AddAttribute(223, "disabled", busy);
                builder.AddAttribute(224, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => SwitchMode(Mode.Login)));
                builder.AddContent(225, L["login.btn.back_to_login"]);
                builder.CloseElement();
                break;
            case Mode.ForgotEmail:
                builder.OpenElement(226, "button");
                builder.AddAttribute(227, "class", "btn primary");
                builder.AddAttribute(228, "disabled", busy);
                builder.AddAttribute(229, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, DoSendReset));
                builder.AddContent(230, L["login.btn.send_code"]);
                builder.CloseElement();
                builder.OpenElement(232, "button");
                builder.AddAttribute(233, "class", "btn");
                builder.AddAttribute(234, "disabled", busy);
                builder.AddAttribute(235, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => SwitchMode(Mode.Login)));
                builder.AddContent(236, L["login.btn.back_to_login"]);
                builder.CloseElement();
                break;
            // `ForgotOtp` is the only mode that reaches this branch.
            default:
                builder.OpenElement(237, "button");
                builder.AddAttribute(238, "class", "btn primary");
                builder.AddAttribute(239, "disabled", busy);
                builder.AddAttribute(240, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, DoCompleteReset));
                builder.AddContent(241, L["login.btn.confirm"]);
                builder.CloseElement();
                builder.OpenElement(243, "button");
                builder.AddAttribute(244, "class", "btn");
                builder.AddAttribute(245, "disabled", busy);
                builder.AddAttribute(246, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => SwitchMode(Mode.Login)));
                builder.AddContent(247, L["login.btn.back_to_login"]);
                builder.CloseElement();
                break;
        }
        builder.CloseElement();

        builder.CloseElement();
        builder.CloseElement();
    }

    /// <summary>
    /// Runs once before the first render. It prepares the remembered-email list and, when a closure
    /// receipt is waiting, the closure banner text.
    /// </summary>
    protected override void OnInitialized()
    {
        // The receipt is consumed before the list is read, so the closed account's email is
        // removed from `Recent` and is neither suggested nor pre-filled.
        bool hasReceipt = Closure.TryConsume(out AccountClosureReceipt receipt);
        if (hasReceipt) Recent.Forget(receipt.Email);
        recentEmails = Recent.List();
        // Pre-fills the first remembered email, or an empty string when none is stored.
        email = recentEmails.FirstOrDefault() ?? "";
        // Without a receipt, `closureNotice` stays null and no banner is drawn.
        if (!hasReceipt) return;

        // `PurgeAfter` is formatted as day, full month name and year in the current culture. The
        // result becomes a sentence used either alone or appended to the withdrawal text.
        string purge = receipt.PurgeAfter is { } p
            ? string.Format(L["account.delete.done"], p.ToString("d MMMM yyyy", System.Globalization.CultureInfo.CurrentCulture))
            : null;
        // A withdrawal time takes priority over a purge date. In that case the purge sentence, if
        // any, is added after one space, and a receipt with neither value leaves no banner.
        if (receipt.WithdrawalSubmittedAt is { } w)
        {
            // The timestamp is converted to local time and then printed with invariant patterns
            // `dd/MM/yyyy` and `HH:mm`. The digits therefore do not depend on culture, only on the
            // local offset.
            DateTimeOffset lw = w.ToLocalTime();
            closureTitle = L["account.withdrawal.closed_title"];
            closureNotice = string.Format(L["account.withdrawal.closed_body"],
                                          lw.ToString("dd/MM/yyyy", System.Globalization.CultureInfo.InvariantCulture),
                                          lw.ToString("HH:mm", System.Globalization.CultureInfo.InvariantCulture))
                            + (purge == null ? "" : " " + purge);
        }
        else if (purge != null)
        {
            closureTitle = L["account.delete.done_title"];
            closureNotice = purge;
        }
    }

    private string MsgColor => messageOk ? "var(--green)" : "var(--bordeaux)";

    /// <summary>
    /// `Login`, and any unlisted mode, fall through to the login title.
    /// </summary>
    private string Title => mode switch
    {
        Mode.SignUp        => L["login.title.signup"],
        Mode.ConfirmSignup => L["login.title.confirm"],
        Mode.ForgotEmail   => L["login.title.forgot"],
        Mode.ForgotOtp     => L["login.title.newpassword"],
        _                  => L["login.title.login"]
    };

    /// <summary>
    /// One entry point for the Enter key in every field that has a key handler. It calls the same
    /// method as the primary button of the current step.
    /// </summary>
    private Task Submit() => mode switch
    {
        Mode.SignUp        => DoSignUp(),
        Mode.ConfirmSignup => DoConfirmSignup(),
        Mode.ForgotEmail   => DoSendReset(),
        Mode.ForgotOtp     => DoCompleteReset(),
        _                  => DoLogin()
    };

    /// <summary>
    /// Clears only the feedback message. The typed email, password and code fields survive the
    /// switch.
    /// </summary>
    private void SwitchMode(Mode m) { mode = m; message = null; }

    /// Cambiando il codice si dimentica la verifica precedente: non si resta col colore dell'esito di
    /// prima accanto a un codice diverso. La ritrova chi riscrive lo stesso codice.
    private void ForgetCodeCheck()
    {
        // Compares against the trimmed text. For example, after `ABC` was checked, typing `ABC `
        // keeps the note, while `ABCD` clears both the note and `codeChecked`. Returning to `ABC`
        // after that needs a new check on blur.
        if (attributionCode.Trim() == codeChecked) return;
        codeNote = null;
        codeChecked = null;
    }

    /// Verifica il codice: onblur, cioè a campo lasciato e non a ogni tasto, e una volta sola per valore.
    /// Se nel frattempo il valore è cambiato, l'esito non lo riflette e si scarta.
    private async Task CheckCode()
    {
        // `codeChecked` starts as null, so even an empty field is sent once on its first blur.
        // After that, `""` equals `codeChecked` and further blurs skip the call.
        string code = attributionCode.Trim();
        if (code == codeChecked) return;
        AttributionCheck check = await Auth.CheckAttributionCodeAsync(code);
        // A discarded result also leaves `codeChecked` untouched, so the newer text is checked on
        // its next blur.
        if (attributionCode.Trim() != code) return;   // il campo è cambiato durante la verifica
        // Recorded before mapping the result, so even outcomes that produce no note stop the same
        // value from being sent again.
        codeChecked = code;
        (codeNote, codeNoteOk) = check switch
        {
            AttributionCheck.Valid v   => (ValidCodeText(v), true),
            AttributionCheck.Unknown   => (L.Error("attribution_unknown"), false),
            AttributionCheck.Unavailable => (L.Error("attribution_unavailable"), false),
            _ => (null, false)   // altri esiti: nessuna nota, la regola conta all'invio
        };
    }

    /// <summary>
    /// Without a discount the plain valid-code text is used. With one, the percent is printed with
    /// up to two decimals in the current culture: 12.5 gives "12.5" with the culture's separator,
    /// and 10 gives "10". A redemption window in days selects the template that also takes the day
    /// count.
    /// </summary>
    private string ValidCodeText(AttributionCheck.Valid v)
    {
        if (v.DiscountPercent is not { } percent) return L["login.attribution.valid"];
        string value = percent.ToString("0.##", System.Globalization.CultureInfo.CurrentCulture);
        return v.RedeemWithinDays is { } days
            ? string.Format(L["login.attribution.valid_discount_days"], value, days)
            : string.Format(L["login.attribution.valid_discount"], value);
    }

    /// <summary>
    /// Sends the current email and password. Results other than `Failure` and `Success` only reset
    /// `busy`, and success records the email without changing `mode` here.
    /// </summary>
    private async Task DoLogin()
    {
        busy = true; message = null;
        AuthResult r = await Auth.LoginAsync(email, password);
        busy = false;

        if (r is AuthResult.Failure f)
        {
            // An account that exists but was never confirmed is taken straight to the code step
            // with an empty code field. The email it signed up with is kept for the confirmation
            // call.
            if (AuthService.IsEmailNotConfirmed(f))
            {
                otp = "";
                message = L["login.msg.confirm_needed"];
                messageOk = false;
                mode = Mode.ConfirmSignup;
                return;
            }
            if (AuthService.IsAccountInactive(f))
            {
                // The inactive-account template is filled with one fixed contact argument, and
                // `mode` stays on login.
                message = string.Format(L["login.msg.account_inactive"], "supporto@assistenza.example");
                messageOk = false;
                return;
            }
            message = L.Error(f.Code, f.Message); messageOk = false;
            return;
        }

        if (r is AuthResult.Success)
            Recent.Remember(email);
    }

    /// <summary>
    /// The terms checkbox is enforced here, before `busy` is set or any service call is made. The
    /// attribution code is sent whether or not `CheckCode` ran.
    /// </summary>
    private async Task DoSignUp()
    {
        if (!termsAccepted)
        {
            message = L["login.terms.required"];
            messageOk = false;
            return;
        }

        busy = true; message = null;
        // The fourth argument is a fixed string passed to every sign-up call.
        AuthResult r = await Auth.SignUpAsync(email, password, attributionCode, "2026-10-12");
        busy = false;

        switch (r)
        {
            // An address already registered sends the user back to login with an error, keeping
            // the typed email and password in their fields.
            case AuthResult.EmailAlreadyExists:
                message = L["login.msg.email_exists"];
                messageOk = false;
                mode = Mode.Login;
                break;
            // The normal path for a new account leads to the code step with the message cleared.
            // `DoConfirmSignup` then uses the same email.
            case AuthResult.EmailConfirmationRequired:
                otp = "";
                message = null;
                mode = Mode.ConfirmSignup;
                break;
            case AuthResult.Failure f:
                message = L.Error(f.Code, f.Message);
                messageOk = false;
                if (f.Code is "attribution_unknown" or "attribution_unavailable")
                {
                    // Il codice va corretto: si dimentica la verifica precedente.
                    codeNote = null;
                    // With `codeChecked` null, the next blur re-runs the check even if the text is
                    // unchanged.
                    codeChecked = null;
                }
                break;
            case AuthResult.Success:
                Recent.Remember(email);
                break;
        }
    }

    /// <summary>
    /// A failure leaves `mode` on `ConfirmSignup`, so the user can correct the code or ask for a
    /// new one. Success only records the email.
    /// </summary>
    private async Task DoConfirmSignup()
    {
        busy = true; message = null;
        AuthResult r = await Auth.ConfirmSignUpAsync(email, otp);
        busy = false;

        if (r is AuthResult.Failure f) { message = L.Error(f.Code, f.Message); messageOk = false; }
        if (r is AuthResult.Success)   Recent.Remember(email);
    }

    /// <summary>
    /// On success the old code is cleared from the field and a green message confirms the resend.
    /// On failure the typed code is kept.
    /// </summary>
    private async Task DoResendCode()
    {
        busy = true; message = null;
        CloudResult r = await Auth.ResendSignUpCodeAsync(email);
        busy = false;

        if (r is CloudResult.Failure f) { message = L.Error(f.Code, f.Message); messageOk = false; }
        else { otp = ""; message = L["login.msg.code_resent"]; messageOk = true; }
    }

    /// <summary>
    /// Only a successful request moves to `ForgotOtp`, emptying the code and new-password fields.
    /// The email stays, because the completion call and the hint both use it.
    /// </summary>
    private async Task DoSendReset()
    {
        busy = true; message = null;
        CloudResult r = await Auth.StartPasswordResetAsync(email);
        busy = false;

        if (r is CloudResult.Failure f) { message = L.Error(f.Code, f.Message); messageOk = false; return; }

        otp = ""; newPassword = "";
        message = L["login.msg.reset_sent"]; messageOk = true;
        mode = Mode.ForgotOtp;
    }

    /// <summary>
    /// Sends email, code and new password together. A failure keeps the user on this step with the
    /// fields intact.
    /// </summary>
    private async Task DoCompleteReset()
    {
        busy = true; message = null;
        CloudResult r = await Auth.CompletePasswordResetAsync(email, otp, newPassword);
        busy = false;

        if (r is CloudResult.Failure f) { message = L.Error(f.Code, f.Message); messageOk = false; return; }

        // Clears every secret field and returns to login with a green confirmation. The email
        // stays filled in for the next sign-in.
        password = ""; otp = ""; newPassword = "";
        message = L["login.msg.password_updated"]; messageOk = true;
        mode = Mode.Login;
    }
}
