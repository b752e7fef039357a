/*
 * Runs the app's outer shell: it takes the user through a chain of startup screens (client version
 * check, online session check, account lookup, diagnostics consent, username choice) and only then
 * draws the full app with header, sidebar, page content and a debug log drawer. The private gate
 * field picks which screen BuildRenderTree draws. OnInitializedAsync starts the chain through
 * RunVersionThenGate, which hands over to RunGate and then ResolveAuthedGateAsync, and button
 * handlers and service events re-enter that chain later. Service events that may arrive off the
 * render thread go through InvokeAsync before they touch state and re-render. Every event
 * subscription, timer and script reference made here is released in Dispose, and
 * OnAfterRenderAsync reloads saved preferences each time the gate enters Ready.
 */
using System.Timers;
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;
using Microsoft.AspNetCore.Components.Routing;
using Microsoft.AspNetCore.Components.Web;
using Microsoft.JSInterop;
using MelraNo.Cloud.Accounts;
using MelraNo.Cloud.Auth;
using MelraNo.Cloud.Subscriptions;
using MelraNo.Cloud.Updates;
using MelraNo.Core.Access;
using MelraNo.Core.Configuration;
using MelraNo.Core.Diagnostics;
using MelraNo.Core.Localization;
using MelraNo.Core.Parsing;
using MelraNo.Core.Subscriptions;
using MelraNo.Core.Updates;
using MelraNo.Data;
using MelraNo.Ui.Components;
using MelraNo.Ui.Localization;
using MelraNo.Ui.Services;

namespace MelraNo.Ui.Layout;

/// <summary>
/// Implements IDisposable so Blazor calls Dispose when the layout is torn down, which detaches the
/// many service events this class subscribes to.
/// </summary>
public class MainLayout : LayoutComponentBase, IDisposable
{
    /// <summary>
    /// Injected by the framework before OnInitializedAsync runs; the null! initializers only
    /// silence nullability warnings.
    /// </summary>
    [Inject] private AccountNicknameService Nicknames { get; set; } = null!;
    [Inject] private SupportService Support { get; set; } = null!;
    [Inject] private HandParserRegistry ParserRegistry { get; set; } = null!;
    [Inject] private UnsupportedVariantNotifier VariantNotifier { get; set; } = null!;
    [Inject] private IUpdateInstaller Updater { get; set; } = null!;
    [Inject] private ClientOutdatedSignal Outdated { get; set; } = null!;
    [Inject] private ClientVersionService ClientVersion { get; set; } = null!;
    [Inject] private ILocalizer Localizer { get; set; } = null!;
    [Inject] private IJSRuntime JS { get; set; } = null!;
    [Inject] private AiConversation Conversation { get; set; } = null!;
    [Inject] private IServerContactMonitor ServerContact { get; set; } = null!;
    [Inject] private EntitlementService Entitlements { get; set; } = null!;
    [Inject] private AccountService Account { get; set; } = null!;
    [Inject] private AuthService Auth { get; set; } = null!;
    [Inject] private ITelemetryConsentService TelemetryConsentSvc { get; set; } = null!;
    [Inject] private ErrorReporter Reporter { get; set; } = null!;
    [Inject] private IActivityLog ActivityLog { get; set; } = null!;
    /// <summary>
    /// Two views of the activity log: ActivityLog is used here only to write warnings, while Log is
    /// read, filtered through its MinLevel and cleared by the drawer.
    /// </summary>
    [Inject] private IActivityLogReader Log { get; set; } = null!;
    [Inject] private AppConfig Config { get; set; } = null!;
    [Inject] private NavigationManager Nav { get; set; } = null!;
    [Inject] private AppEnvironment Env { get; set; } = default!;

    /// <summary>
    /// Support address inserted into the localized support line on the update and
    /// unverified-version screens through a format placeholder.
    /// </summary>
    private const string SupportEmail = "supporto@assistenza.example";

    /// <summary>
    /// Draws exactly one screen, chosen by gate; Ready falls to the default branch and renders the
    /// whole app, so any new Gate value without its own case would also show the app.
    /// </summary>
    protected override void BuildRenderTree(RenderTreeBuilder builder)
    {
        switch (gate)
        {
            case Gate.UpdateRequired:
                RenderUpdateRequired(builder);
                break;
            case Gate.VersionUnverified:
                RenderVersionUnverified(builder);
                break;
            case Gate.ConsentPrompt:
                RenderConsentPrompt(builder);
                break;
            case Gate.Verifying:
                RenderVerifying(builder);
                break;
            case Gate.Offline:
                RenderOffline(builder);
                break;
            case Gate.VerifyFailed:
                RenderVerifyFailed(builder);
                break;
            case Gate.NeedsLogin:
                // Nothing on this screen calls back into the layout; the gate moves on when Auth
                // raises StateChanged and OnAuthStateChanged resolves the gate again.
                builder.OpenComponent<LoginGate>(169);
                builder.CloseComponent();
                break;
            case Gate.NeedsUsername:
                builder.OpenComponent<UsernameGate>(170);
                // After the username is saved, OnUsernameSet switches straight to Ready and
                // refreshes the stored name from the server.
                builder.AddComponentParameter(171, "OnUsernameSet", EventCallback.Factory.Create(this, OnUsernameSet));
                builder.CloseComponent();
                break;
            default:
                RenderApp(builder);
                break;
        }
    }

    /// <summary>Schermata di aggiornamento obbligatorio: versioni, esito dell'ultimo tentativo, avanzamento e pulsanti.</summary>
    private void RenderUpdateRequired(RenderTreeBuilder builder)
    {
        builder.OpenElement(0, "div");
        builder.AddAttribute(1, "class", "login-gate");
        builder.OpenElement(2, "div");
        builder.AddAttribute(3, "class", "card login-card");
        builder.AddAttribute(4, "style", "text-align:center");
        builder.AddMarkupContent(5, "<div class=\"login-brand\" style=\"justify-content:center;flex-direction:column;gap:12px\"><img class=\"splash-mark splash-mark-sm\" src=\"_content/MelraNo.Ui/img/melrano-logo.png\" alt=\"IxteTro\">\n<span class=\"login-name\">IxteTro</span></div>\n");
        builder.OpenElement(6, "h2");
        builder.AddAttribute(7, "style", "margin:0 0 6px");
        builder.AddContent(8, Localizer["layout.update.title"]);
        builder.CloseElement();
        builder.AddMarkupContent(9, "\n");
        builder.OpenElement(10, "p");
        builder.AddAttribute(11, "class", "muted");
        builder.AddAttribute(12, "style", "margin:0 0 6px");
        // versionTarget comes from the last version check or from the outdated signal; when
        // neither supplied a version, the placeholder is filled with an empty string.
        builder.AddContent(13, string.Format(Localizer["layout.update.body"], versionTarget?.ToString() ?? ""));
        builder.CloseElement();
        builder.AddMarkupContent(14, "\n");
        builder.OpenElement(15, "p");
        builder.AddAttribute(16, "class", "muted");
        builder.AddAttribute(17, "style", "margin:0 0 16px");
        // The running build is shown next to the target so the user can compare the two.
        builder.AddContent(18, string.Format(Localizer["layout.update.installed"], ClientVersion.Current.ToString()));
        builder.CloseElement();

        // A result message appears only after RunUpdate has set a key; the diagnostic code and
        // support line appear only alongside it, and only a Refused outcome produces a code.
        if (updateMessageKey is { } messageKey)
        {
            builder.OpenElement(19, "p");
            builder.AddAttribute(20, "class", "bk-feedback");
            builder.AddAttribute(21, "style", "margin:0 0 12px");
            builder.AddContent(22, Localizer[messageKey]);
            builder.CloseElement();

            if (updateCode is { } code)
            {
                builder.OpenElement(23, "p");
                builder.AddAttribute(24, "class", "muted");
                builder.AddAttribute(25, "style", "margin:0 0 12px;font-size:.85em");
                builder.AddContent(26, string.Format(Localizer["layout.update.code"], code));
                builder.AddMarkupContent(27, "\n<br>\n");
                builder.AddContent(28, string.Format(Localizer["layout.update.support"], SupportEmail));
                builder.CloseElement();
            }
        }

        // The bar is drawn only while updating is true; updateProgress is the installer's
        // percentage, so 42 sets both aria-valuenow and width:42%.
        if (updating)
        {
            builder.OpenElement(29, "div");
            builder.AddAttribute(30, "class", "upd-bar");
            builder.AddAttribute(31, "role", "progressbar");
            builder.AddAttribute(32, "aria-valuenow", updateProgress);
            builder.AddAttribute(33, "aria-valuemin", "0");
            builder.AddAttribute(34, "aria-valuemax", "100");
            builder.OpenElement(35, "div");
            builder.AddAttribute(36, "class", "upd-bar-fill");
            builder.AddAttribute(37, "style", $"width:{updateProgress}%");
            builder.CloseElement();
            builder.CloseElement();
        }

        // Automatic install needs an installer that reports itself available and a release
        // described by the last version check; otherwise the user is told to update by hand.
        if (Updater.Available && ClientVersion.LastRelease is not null)
        {
            builder.OpenElement(38, "button");
            builder.AddAttribute(39, "class", "btn primary");
            // Disabled while an install or a version check is running, so RunUpdate cannot start
            // twice; Blazor omits the disabled attribute when the value is false.
            builder.AddAttribute(40, "disabled", updating || verifying);
            builder.AddAttribute(41, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, RunUpdate));
            // While downloading, the button label carries the current percentage instead of the
            // call to action.
            builder.AddContent(42, updating
                ? string.Format(Localizer["layout.update.downloading"], updateProgress)
                : Localizer["layout.update.now"]);
            builder.CloseElement();
        }
        else
        {
            builder.OpenElement(43, "p");
            builder.AddAttribute(44, "class", "muted");
            builder.AddAttribute(45, "style", "margin:0 0 12px");
            builder.AddContent(46, Localizer["layout.update.manual"]);
            builder.CloseElement();
        }

        builder.OpenElement(47, "button");
        builder.AddAttribute(48, "class", "btn");
        builder.AddAttribute(49, "style", "margin-left:8px");
        builder.AddAttribute(50, "disabled", updating || verifying);
        // Retry runs the full version check again, which leaves this screen if the server now
        // accepts the build.
        builder.AddAttribute(51, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, RecheckVersion));
        builder.AddContent(52, Localizer["layout.update.retry"]);
        builder.CloseElement();
        builder.CloseElement();
        builder.CloseElement();
    }

    /// <summary>Schermata per la versione che il server non ha potuto confermare.</summary>
    private void RenderVersionUnverified(RenderTreeBuilder builder)
    {
        builder.OpenElement(53, "div");
        builder.AddAttribute(54, "class", "login-gate");
        builder.OpenElement(55, "div");
        builder.AddAttribute(56, "class", "card login-card");
        builder.AddAttribute(57, "style", "text-align:center");
        builder.AddMarkupContent(58, "<div class=\"login-brand\" style=\"justify-content:center\"><img class=\"login-mark\" src=\"_content/MelraNo.Ui/img/melrano-logo.png\" alt=\"IxteTro\">\n<span class=\"login-name\">IxteTro</span></div>\n");
        builder.OpenElement(59, "h2");
        builder.AddAttribute(60, "style", "margin:0 0 6px");
        builder.AddContent(61, Localizer["layout.update.unverified.title"]);
        builder.CloseElement();
        builder.AddMarkupContent(62, "\n");
        builder.OpenElement(63, "p");
        builder.AddAttribute(64, "class", "muted");
        builder.AddAttribute(65, "style", "margin:0 0 12px");
        builder.AddContent(66, Localizer["layout.update.unverified.body"]);
        builder.CloseElement();
        builder.AddMarkupContent(67, "\n");
        builder.OpenElement(68, "p");
        builder.AddAttribute(69, "class", "muted");
        builder.AddAttribute(70, "style", "margin:0 0 16px;font-size:.85em");
        // Unlike the update screen, whose code comes from the refusal reason, this screen always
        // shows the same fixed code.
        builder.AddContent(71, string.Format(Localizer["layout.update.code"], "UPD-UNVERIFIED"));
        builder.AddMarkupContent(72, "\n<br>\n");
        builder.AddContent(73, string.Format(Localizer["layout.update.support"], SupportEmail));
        builder.CloseElement();
        builder.AddMarkupContent(74, "\n");
        builder.OpenElement(75, "button");
        builder.AddAttribute(76, "class", "btn primary");
        builder.AddAttribute(77, "disabled", verifying);
        builder.AddAttribute(78, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, RecheckVersion));
        builder.AddContent(79, Localizer["layout.update.unverified.retry"]);
        builder.CloseElement();
        builder.CloseElement();
        builder.CloseElement();
    }

    /// <summary>Richiesta del consenso diagnostica, con link all'informativa privacy.</summary>
    private void RenderConsentPrompt(RenderTreeBuilder builder)
    {
        builder.OpenElement(80, "div");
        builder.AddAttribute(81, "class", "login-gate");
        builder.OpenElement(82, "div");
        builder.AddAttribute(83, "class", "card login-card");
        builder.AddMarkupContent(84, "<div class=\"login-brand\"><img class=\"login-mark\" src=\"_content/MelraNo.Ui/img/melrano-logo.png\" alt=\"IxteTro\">\n<span class=\"login-name\">IxteTro</span></div>\n");
        builder.OpenElement(85, "h2");
        builder.AddAttribute(86, "style", "margin:0 0 6px");
        builder.AddContent(87, Localizer["layout.consent.title"]);
        builder.CloseElement();
        builder.AddMarkupContent(88, "\n");
        builder.OpenElement(89, "p");
        builder.AddAttribute(90, "class", "muted");
        builder.AddAttribute(91, "style", "margin:0 0 8px");
        builder.AddContent(92, Localizer["layout.consent.body"]);
        builder.CloseElement();
        builder.AddMarkupContent(93, "\n");
        builder.OpenElement(94, "p");
        builder.AddAttribute(95, "class", "muted");
        builder.AddAttribute(96, "style", "margin:0 0 16px;font-size:11px");
        builder.OpenElement(97, "a");
        // The privacy link target depends on the current UI language of the localizer.
        builder.AddAttribute(98, "href", LegalTexts.PrivacyUrl(Localizer.Current));
        builder.AddContent(99, Localizer["login.privacy.link"]);
        builder.CloseElement();
        builder.CloseElement();
        builder.AddMarkupContent(100, "\n");
        builder.OpenElement(101, "div");
        builder.AddAttribute(102, "style", "display:flex;gap:10px;justify-content:flex-end");
        builder.OpenElement(103, "button");
        builder.AddAttribute(104, "class", "btn");
        // Both buttons record the choice and then run the account resolution again from its start.
        builder.AddAttribute(105, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, DeclineTelemetry));
        builder.AddContent(106, Localizer["layout.consent.decline"]);
        builder.CloseElement();
        builder.AddMarkupContent(107, "\n");
        builder.OpenElement(108, "button");
        builder.AddAttribute(109, "class", "btn");
        builder.AddAttribute(110, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, AcceptTelemetry));
        builder.AddContent(111, Localizer["layout.consent.accept"]);
        builder.CloseElement();
        builder.CloseElement();
        builder.CloseElement();
        builder.CloseElement();
    }

    /// <summary>Splash con spinner mostrato durante le verifiche all'avvio.</summary>
    private void RenderVerifying(RenderTreeBuilder builder)
    {
        builder.OpenElement(112, "div");
        builder.AddAttribute(113, "class", "login-gate");
        builder.OpenElement(114, "div");
        builder.AddAttribute(115, "class", "splash");
        builder.AddMarkupContent(116, "<img class=\"splash-mark\" src=\"_content/MelraNo.Ui/img/melrano-logo.png\" alt=\"IxteTro\">\n");
        builder.AddMarkupContent(117, "<div class=\"splash-name\">IxteTro</div>\n");
        builder.OpenElement(118, "div");
        builder.AddAttribute(119, "class", "splash-spinner");
        builder.AddAttribute(120, "role", "status");
        // The spinner reuses the visible text as its accessible label for screen readers.
        builder.AddAttribute(121, "aria-label", Localizer["layout.verifying"]);
        builder.CloseElement();
        builder.AddMarkupContent(122, "\n");
        builder.OpenElement(123, "p");
        builder.AddAttribute(124, "class", "splash-text");
        builder.AddContent(125, Localizer["layout.verifying"]);
        builder.CloseElement();
        builder.CloseElement();
        builder.CloseElement();
    }

    /// <summary>Schermata offline con pulsante per riprovare la verifica.</summary>
    private void RenderOffline(RenderTreeBuilder builder)
    {
        builder.OpenElement(126, "div");
        builder.AddAttribute(127, "class", "login-gate");
        builder.OpenElement(128, "div");
        builder.AddAttribute(129, "class", "card login-card");
        builder.AddAttribute(130, "style", "text-align:center");
        builder.AddMarkupContent(131, "<div class=\"login-brand\" style=\"justify-content:center\"><img class=\"login-mark\" src=\"_content/MelraNo.Ui/img/melrano-logo.png\" alt=\"IxteTro\">\n<span class=\"login-name\">IxteTro</span></div>\n");
        builder.OpenElement(132, "h2");
        builder.AddAttribute(133, "style", "margin:0 0 6px");
        builder.AddContent(134, Localizer["layout.offline.title"]);
        builder.CloseElement();
        builder.AddMarkupContent(135, "\n");
        builder.OpenElement(136, "p");
        builder.AddAttribute(137, "class", "muted");
        builder.AddAttribute(138, "style", "margin:0 0 16px");
        builder.AddContent(139, Localizer["layout.offline.body"]);
        builder.CloseElement();
        builder.AddMarkupContent(140, "\n");
        builder.OpenElement(141, "button");
        builder.AddAttribute(142, "class", "btn primary");
        builder.AddAttribute(143, "disabled", verifying);
        // Reverify repeats only the session and account checks, not the version check.
        builder.AddAttribute(144, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, Reverify));
        builder.AddContent(145, Localizer["layout.offline.retry"]);
        builder.CloseElement();
        builder.CloseElement();
        builder.CloseElement();
    }

    /// <summary>Schermata di verifica account fallita, col codice d'errore se presente.</summary>
    private void RenderVerifyFailed(RenderTreeBuilder builder)
    {
        builder.OpenElement(146, "div");
        builder.AddAttribute(147, "class", "login-gate");
        builder.OpenElement(148, "div");
        builder.AddAttribute(149, "class", "card login-card");
        builder.AddAttribute(150, "style", "text-align:center");
        builder.AddMarkupContent(151, "<div class=\"login-brand\" style=\"justify-content:center\"><img class=\"login-mark\" src=\"_content/MelraNo.Ui/img/melrano-logo.png\" alt=\"IxteTro\">\n<span class=\"login-name\">IxteTro</span></div>\n");
        builder.OpenElement(152, "h2");
        builder.AddAttribute(153, "style", "margin:0 0 6px");
        builder.AddContent(154, Localizer["layout.verifyfailed.title"]);
        builder.CloseElement();
        builder.AddMarkupContent(155, "\n");
        builder.OpenElement(156, "p");
        builder.AddAttribute(157, "class", "muted");
        builder.AddAttribute(158, "style", "margin:0 0 10px");
        builder.AddContent(159, Localizer["layout.verifyfailed.body"]);
        builder.CloseElement();

        // verifyFailureCode is set by ResolveAuthedGateAsync; this screen shows it as is, without
        // localization.
        if (!string.IsNullOrEmpty(verifyFailureCode))
        {
            builder.OpenElement(160, "p");
            builder.AddAttribute(161, "class", "muted");
            builder.AddAttribute(162, "style", "margin:0 0 16px;font-size:.85em");
            builder.AddContent(163, verifyFailureCode);
            builder.CloseElement();
        }

        builder.OpenElement(164, "button");
        builder.AddAttribute(165, "class", "btn primary");
        builder.AddAttribute(166, "disabled", verifying);
        builder.AddAttribute(167, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, Reverify));
        builder.AddContent(168, Localizer["layout.offline.retry"]);
        builder.CloseElement();
        builder.CloseElement();
        builder.CloseElement();
    }

    /// <summary>L'applicazione vera e propria: header, sidebar, contenuto, console di log, hint e tutorial.</summary>
    private void RenderApp(RenderTreeBuilder builder)
    {
        builder.OpenElement(172, "div");
        // When the section is not flush, the class is "app " with a trailing space, which has no
        // effect.
        builder.AddAttribute(173, "class", "app " + (FlushSection ? "app-flush" : ""));

        // The header's fixed sequence numbers sit between those of the app wrapper and the body,
        // so every frame in this render chain keeps a unique sequence number.
        RenderHeader(builder);

        builder.AddMarkupContent(243, "\n");
        builder.OpenElement(244, "div");
        builder.AddAttribute(245, "class", "app-body");
        builder.OpenElement(246, "aside");
        // The pinned class follows sidebarPinned, which TogglePin and TogglePinFromJs flip and
        // persist.
        builder.AddAttribute(247, "class", "sidebar " + (sidebarPinned ? "pinned" : ""));
        builder.OpenElement(248, "div");
        builder.AddAttribute(249, "class", "sidebar-nav");
        builder.OpenComponent<NavMenu>(250);
        // NavMenu gets the console toggle and visibility, so it can offer the drawer only to users
        // allowed to see it.
        builder.AddComponentParameter(251, "OnToggleConsole", EventCallback.Factory.Create(this, ToggleLogDrawer));
        builder.AddComponentParameter(252, "ConsoleVisible", ConsoleVisible);
        builder.AddComponentParameter(253, "Pinned", sidebarPinned);
        builder.AddComponentParameter(254, "OnTogglePin", EventCallback.Factory.Create(this, TogglePin));
        builder.CloseComponent();
        builder.CloseElement();
        builder.CloseElement();
        builder.AddMarkupContent(255, "\n");

        RenderMain(builder);

        // The drawer is built only for development or admin users; logDrawerOpen only adds or
        // removes its open class.
        if (ConsoleVisible)
            RenderLogDrawer(builder);

        builder.CloseElement();
        builder.AddMarkupContent(362, "\n");
        builder.OpenElement(363, "div");
        builder.AddAttribute(364, "class", "pin-hint");
        builder.AddAttribute(365, "id", "pinHint");
        // Cast to MarkupString so the localized hint is inserted as HTML rather than escaped text.
        builder.AddContent(366, (MarkupString)Localizer["layout.pin.hint"]);
        builder.CloseElement();
        builder.AddMarkupContent(367, "\n");
        builder.OpenComponent<TutorialOverlay>(368);
        // Captures the overlay instance so OnAfterRenderAsync can call EvaluateAsync on later
        // starts; the field stays null until the app has rendered once.
        builder.AddComponentReferenceCapture(369, value => tutorial = (TutorialOverlay)value);
        builder.CloseComponent();
        builder.CloseElement();
    }

    /// <summary>
    /// Header: tier ornament, brand with version, an optional trial chip, and the account chip with
    /// its dropdown menu.
    /// </summary>
    private void RenderHeader(RenderTreeBuilder builder)
    {
        builder.OpenElement(174, "header");
        builder.AddAttribute(175, "class", "app-header");
        builder.OpenComponent<RankOrnament>(176);
        // Reads the last entitlement snapshot synchronously; it changes when Entitlements raises
        // Changed or ToggleAcctMenu fetches again.
        builder.AddComponentParameter(177, "Tier", Entitlements.Current.Tier);
        builder.CloseComponent();
        builder.AddMarkupContent(178, "\n");
        builder.OpenElement(179, "div");
        builder.AddAttribute(180, "class", "brand");
        builder.AddMarkupContent(181, "<img class=\"brand-mark\" src=\"_content/MelraNo.Ui/img/melrano-logo.png\" alt=\"IxteTro\">\n");
        builder.OpenElement(182, "div");
        builder.AddMarkupContent(183, "<div class=\"brand-name\">IxteTro</div>\n");
        builder.OpenElement(184, "div");
        builder.AddAttribute(185, "class", "brand-version-sub");
        builder.AddContent(186, AppInfo.Version);
        builder.CloseElement();
        builder.CloseElement();
        builder.CloseElement();
        builder.AddMarkupContent(187, "\n<div class=\"header-spacer\"></div>");

        // The chip appears only when TrialDaysLeft returns a number; with 1 or fewer days left (0
        // included) it shows the last-day text, otherwise a value such as 5 is formatted into the
        // days message.
        if (TrialDaysLeft is int daysLeft)
        {
            builder.OpenElement(188, "button");
            builder.AddAttribute(189, "class", "trial-chip");
            builder.AddAttribute(190, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, GoPlans));
            builder.AddAttribute(191, "title", Localizer["layout.trial.title"]);
            builder.AddContent(192, daysLeft <= 1
                ? Localizer["layout.trial.last_day"]
                : Localizer.Format("layout.trial.days", [daysLeft]));
            builder.CloseElement();
        }

        builder.OpenElement(193, "div");
        builder.AddAttribute(194, "class", "acct-chip-wrap");
        builder.OpenElement(195, "button");
        builder.AddAttribute(196, "class", "acct-chip");
        builder.AddAttribute(197, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, ToggleAcctMenu));
        builder.AddAttribute(198, "title", Localizer["layout.acct.title"]);
        builder.OpenElement(199, "span");
        builder.AddAttribute(200, "class", "acct-avatar");
        builder.AddContent(201, AcctInitials);
        builder.CloseElement();
        builder.AddMarkupContent(202, "\n");
        builder.OpenElement(203, "span");
        builder.AddAttribute(204, "class", "acct-username");
        // Shows an ellipsis until ReadyWith or OnUsernameSet has stored a name.
        builder.AddContent(205, accountUsername ?? "…");
        builder.CloseElement();

        // No badge while PlanBadge returns null, which happens when the entitlement is not known
        // yet.
        if (PlanBadge is { } badge)
        {
            builder.OpenComponent<RankBadge>(206);
            builder.AddComponentParameter(207, "Tier", Entitlements.Current.Tier);
            builder.AddComponentParameter(208, "Text", badge);
            builder.CloseComponent();
        }

        builder.AddMarkupContent(209, "<span class=\"acct-caret\">▾</span>");
        builder.CloseElement();

        // A backdrop over the page catches clicks outside the menu and closes it.
        if (acctMenuOpen)
        {
            builder.OpenElement(210, "div");
            builder.AddAttribute(211, "class", "acct-menu-backdrop");
            builder.AddAttribute(212, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, CloseAcctMenu));
            builder.CloseElement();
            builder.AddMarkupContent(213, "\n");
            builder.OpenElement(214, "div");
            builder.AddAttribute(215, "class", "acct-menu");
            builder.OpenElement(216, "div");
            builder.AddAttribute(217, "class", "acct-menu-head");
            builder.OpenElement(218, "div");
            builder.AddAttribute(219, "class", "acct-menu-name");
            builder.AddContent(220, accountUsername);
            builder.CloseElement();
            builder.AddMarkupContent(221, "\n");
            builder.OpenElement(222, "div");
            builder.AddAttribute(223, "class", "acct-menu-email");
            // With no current user the email renders empty.
            builder.AddContent(224, Auth.Current?.Email);
            builder.CloseElement();

            if (PlanSummary is { } summary)
            {
                builder.OpenElement(225, "div");
                builder.AddAttribute(226, "class", "acct-menu-plan");
                builder.AddContent(227, summary);
                builder.CloseElement();
            }

            builder.CloseElement();
            builder.AddMarkupContent(228, "\n");
            builder.OpenElement(229, "button");
            builder.AddAttribute(230, "class", "acct-menu-item");
            builder.AddAttribute(231, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, GoAccount));
            builder.AddContent(232, Localizer["layout.acct.account"]);
            builder.CloseElement();
            builder.AddMarkupContent(233, "\n");
            builder.OpenElement(234, "button");
            builder.AddAttribute(235, "class", "acct-menu-item");
            builder.AddAttribute(236, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, GoPlans));
            builder.AddContent(237, Localizer["layout.acct.plans"]);
            builder.CloseElement();
            builder.AddMarkupContent(238, "\n");
            builder.OpenElement(239, "button");
            builder.AddAttribute(240, "class", "acct-menu-item danger");
            // Logging out only closes the menu and calls Auth; the screen change follows through
            // OnAuthStateChanged.
            builder.AddAttribute(241, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, DoLogoutFromChip));
            builder.AddContent(242, Localizer["layout.acct.logout"]);
            builder.CloseElement();
            builder.CloseElement();
        }

        builder.CloseElement();
        builder.CloseElement();
    }

    /// <summary>
    /// Main column: an optional server-contact warning, an optional variant notice, pending
    /// nickname questions, then the current page inside an error boundary.
    /// </summary>
    private void RenderMain(RenderTreeBuilder builder)
    {
        builder.OpenElement(256, "main");
        builder.AddAttribute(257, "class", "main " + (FlushSection ? "main-flush" : ""));

        // Only the Warn state shows this banner; its countdown advances because SyncWarnTicker
        // re-renders every second while in Warn.
        if (ServerContact.State == ServerContactState.Warn)
        {
            builder.OpenElement(258, "div");
            builder.AddAttribute(259, "class", "card");
            builder.AddAttribute(260, "style", "border-color:var(--amber);margin-bottom:14px");
            builder.OpenElement(261, "div");
            builder.AddAttribute(262, "style", "font-weight:600;margin-bottom:4px");
            builder.AddContent(263, Localizer["contact.warn.title"]);
            builder.CloseElement();
            builder.AddMarkupContent(264, "\n");
            builder.OpenElement(265, "p");
            builder.AddAttribute(266, "class", "muted");
            builder.AddAttribute(267, "style", "max-width:640px;margin:0");
            builder.AddContent(268, string.Format(Localizer["contact.warn.body"], Countdown()));
            builder.CloseElement();
            builder.CloseElement();
        }

        if (VariantNotifier.Current is { } notice)
        {
            // One banner serves two kinds of notice; the flag picks the title and body here and
            // the prefilled contact texts in OpenVariantContact.
            var unclaimed = notice.Kind == UnsupportedVariantNotifier.NoticeKind.UnclaimedNickname;
            builder.OpenElement(269, "div");
            builder.AddAttribute(270, "class", "card");
            builder.AddAttribute(271, "style", "border-color:var(--amber);margin-bottom:14px");
            builder.OpenElement(272, "div");
            builder.AddAttribute(273, "style", "font-weight:600;margin-bottom:4px");
            builder.AddContent(274, unclaimed ? Localizer["unclaimed.notice.title"] : Localizer["variant.notice.title"]);
            builder.CloseElement();
            builder.AddMarkupContent(275, "\n");
            builder.OpenElement(276, "p");
            builder.AddAttribute(277, "class", "muted");
            builder.AddAttribute(278, "style", "max-width:640px;margin:0 0 10px");
            // The body template receives the platform label as its first placeholder and the file
            // name as its second.
            builder.AddContent(279, string.Format(
                unclaimed ? Localizer["unclaimed.notice.body"] : Localizer["variant.notice.body"],
                ParserRegistry.Label(notice.PlatformCode), notice.FileName));
            builder.CloseElement();
            builder.AddMarkupContent(280, "\n");
            builder.OpenElement(281, "div");
            builder.AddAttribute(282, "style", "display:flex;gap:8px");
            builder.OpenElement(283, "button");
            builder.AddAttribute(284, "class", "btn primary");
            builder.AddAttribute(285, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, OpenVariantContact));
            builder.AddContent(286, Localizer["variant.notice.cta"]);
            builder.CloseElement();
            builder.AddMarkupContent(287, "\n");
            builder.OpenElement(288, "button");
            builder.AddAttribute(289, "class", "btn");
            // Blazor re-renders after this handler returns, so the banner disappears once Dismiss
            // has cleared Current.
            builder.AddAttribute(290, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, VariantNotifier.Dismiss));
            builder.AddContent(291, Localizer["variant.notice.dismiss"]);
            builder.CloseElement();
            builder.CloseElement();
            builder.CloseElement();
        }

        builder.OpenElement(292, "div");
        builder.AddAttribute(293, "id", "nickname-questions");
        builder.CloseElement();

        // Each pending question becomes a card; the lambdas capture that iteration's question, so
        // Choose and Reject receive the matching platform code.
        foreach (var question in Nicknames.Questions)
        {
            builder.OpenComponent<NicknameQuestionCard>(294);
            builder.AddComponentParameter(295, "Question", question);
            builder.AddComponentParameter(296, "OnChoose",
                EventCallback.Factory.Create<string>(this, nickname => Nicknames.Choose(question.PlatformCode, nickname)));
            builder.AddComponentParameter(297, "OnNone",
                EventCallback.Factory.Create(this, () => Nicknames.Reject(question.PlatformCode)));
            builder.CloseComponent();
        }

        builder.OpenElement(298, "div");
        builder.AddAttribute(299, "class", "section " + (FlushSection ? "section-flush" : ""));
        // The boundary wraps only the page content; the captured reference lets OnLocationChanged
        // call Recover whenever the user navigates.
        builder.OpenComponent<SectionErrorBoundary>(300);
        builder.AddAttribute(301, "ChildContent", (RenderFragment)RenderSection);
        builder.AddComponentReferenceCapture(309, value => sectionBoundary = (SectionErrorBoundary)value);
        builder.CloseComponent();
        builder.CloseElement();
        builder.CloseElement();
    }

    /// <summary>
    /// Contenuto della sezione: paywall del tracker dove serve, blocco del contatto col server al posto della pagina,
    /// altrimenti la pagina con lo stato del tracker in cascata.
    /// </summary>
    private void RenderSection(RenderTreeBuilder builder)
    {
        // The paywall is emitted when the tracker is disabled and the current path is not exempt;
        // the page itself still renders after it unless the contact block below returns early.
        if (trackerBlocked && !AllowedWhileBlocked)
        {
            builder.OpenComponent<TrackerPaywall>(302);
            builder.CloseComponent();
        }

        // A blocked server contact replaces the page entirely through the early return, except on
        // the three exempt paths.
        if (ServerContact.State == ServerContactState.Blocked && !AllowedWhileContactBlocked)
        {
            builder.OpenComponent<ServerContactBlock>(303);
            builder.CloseComponent();
            return;
        }

        // Pages receive the flag as a cascading value named TrackerBlocked, so each page can adapt
        // its own content.
        builder.OpenComponent<CascadingValue<bool>>(304);
        builder.AddComponentParameter(305, "Value", trackerBlocked);
        builder.AddComponentParameter(306, "Name", "TrackerBlocked");
        builder.AddComponentParameter(307, "ChildContent", (RenderFragment)(inner => inner.AddContent(308, Body)));
        builder.CloseComponent();
    }

    /// <summary>
    /// Debug log panel: depth switch, clear and close buttons, and the buffered entries filtered by
    /// the reader's current minimum level.
    /// </summary>
    private void RenderLogDrawer(RenderTreeBuilder builder)
    {
        builder.OpenElement(310, "aside");
        builder.AddAttribute(311, "id", "logDrawer");
        builder.AddAttribute(312, "class", "log-drawer " + (logDrawerOpen ? "open" : ""));
        // Width goes to CSS as a pixel variable, so 420 becomes --log-w:420px.
        builder.AddAttribute(313, "style", $"--log-w:{logDrawerWidth}px");
        builder.AddMarkupContent(314, "<div class=\"log-resize-handle\" id=\"logResizeHandle\" title=\"Trascina per ridimensionare\"></div>\n");
        builder.OpenElement(315, "div");
        builder.AddAttribute(316, "class", "log-drawer-inner");
        builder.OpenElement(317, "div");
        builder.AddAttribute(318, "class", "log-panel-header");
        builder.AddMarkupContent(319, "<div class=\"log-drawer-title\">Debug Log</div>\n");
        builder.OpenElement(320, "div");
        builder.AddAttribute(321, "style", "display:flex;gap:8px;align-items:center");
        builder.OpenElement(322, "div");
        builder.AddAttribute(323, "class", "log-depth");
        builder.AddAttribute(324, "role", "group");
        builder.AddAttribute(325, "aria-label", "Profondita log");
        builder.OpenElement(326, "button");
        // Each button's highlight comes from comparing MinLevel with a level, not from equality.
        builder.AddAttribute(327, "class", "log-depth-btn " + (Log.MinLevel <= LogLevel.Info ? "active" : ""));
        builder.AddAttribute(328, "title", "Registra tutto (Info/Ok/Warn/Error)");
        builder.AddAttribute(329, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => SetDepth(LogLevel.Info)));
        builder.AddContent(330, "debug");
        builder.CloseElement();
        builder.AddMarkupContent(331, "\n");
        builder.OpenElement(332, "button");
        builder.AddAttribute(333, "class", "log-depth-btn " + (Log.MinLevel >= LogLevel.Error ? "active" : ""));
        builder.AddAttribute(334, "title", "Registra solo gli errori");
        builder.AddAttribute(335, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => SetDepth(LogLevel.Error)));
        builder.AddContent(336, "prod");
        builder.CloseElement();
        builder.CloseElement();
        builder.AddMarkupContent(337, "\n");
        builder.OpenElement(338, "button");
        builder.AddAttribute(339, "class", "log-clear-btn");
        builder.AddAttribute(340, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, ClearLog));
        builder.AddContent(341, "Pulisci");
        builder.CloseElement();
        builder.AddMarkupContent(342, "\n");
        builder.OpenComponent<CloseX>(343);
        builder.AddComponentParameter(344, "Title", "Chiudi log");
        builder.AddComponentParameter(345, "OnClick", EventCallback.Factory.Create(this, ToggleLogDrawer));
        builder.CloseComponent();
        builder.CloseElement();
        builder.CloseElement();
        builder.AddMarkupContent(346, "\n");
        builder.OpenElement(347, "div");
        builder.AddAttribute(348, "class", "log-entries");

        // Filtering happens at render time, so switching depth re-filters the entries already
        // buffered without reloading them.
        foreach (var entry in logEntries.Where(e => e.Level >= Log.MinLevel))
        {
            builder.OpenElement(349, "div");
            builder.AddAttribute(350, "class", "log-entry " + LevelClass(entry.Level));
            builder.OpenElement(351, "span");
            builder.AddAttribute(352, "class", "log-time");
            // Timestamps are converted to local time and shown to the second.
            builder.AddContent(353, entry.Timestamp.ToLocalTime().ToString("HH:mm:ss"));
            builder.CloseElement();
            builder.AddMarkupContent(354, "\n");
            builder.OpenElement(355, "span");
            builder.AddAttribute(356, "class", "log-tag");
            builder.AddContent(357, LevelTag(entry.Level));
            builder.CloseElement();
            builder.AddMarkupContent(358, "\n");
            builder.OpenElement(359, "span");
            builder.AddAttribute(360, "class", "log-msg");
            builder.AddContent(361, entry.Message);
            builder.CloseElement();
            builder.CloseElement();
        }

        builder.CloseElement();
        builder.CloseElement();
        builder.CloseElement();
    }

    /// <summary>
    /// Giorni di trial residui da mostrare nella chip dell'header, o <c>null</c> se non va mostrata.
    /// Pura delegazione all'engine CORE.
    /// </summary>
    private int? TrialDaysLeft
    {
        get
        {
            // Unknown entitlements give null and hide the chip; otherwise the core countdown
            // decides, and it can also return null.
            var snap = Entitlements.Current;
            return snap.Known ? MelraNo.Core.Subscriptions.TrialCountdown.DaysLeft(snap.State, DateTime.UtcNow) : null;
        }
    }

    /// <summary>
    /// Pagine da cui <i>non</i> va bloccato l'utente senza tracker: i piani, il profilo/logout, le impostazioni e i contatti.
    /// </summary>
    private bool AllowedWhileBlocked
    {
        get
        {
            var page = currentPath;
            // Exact string match on the path computed by UpdateLabel, so a nested path such as
            // "account/edit" is not exempt.
            return page is "piani" or "account" or "impostazioni" or "contatti";
        }
    }

    /// <summary>
    /// La sezione Coaching usa il layout a pieno schermo.
    /// </summary>
    private bool FlushSection => currentPath == "coaching";

    /// <summary>
    /// Pagine raggiungibili anche col contatto col server bloccato: account, impostazioni e contatti, non i piani.
    /// </summary>
    private bool AllowedWhileContactBlocked
    {
        get
        {
            var page = currentPath;
            return page is "account" or "impostazioni" or "contatti";
        }
    }

    /// <summary>Le due iniziali dell'avatar nella chip account: le prime due lettere dello username.</summary>
    private string AcctInitials
    {
        get
        {
            // For example, "ab12" gives "AB", a one-letter name "x" gives "X", and a null or empty
            // name gives "?".
            if (!string.IsNullOrEmpty(accountUsername))
                return accountUsername.Length >= 2 ? accountUsername[..2].ToUpperInvariant() : accountUsername.ToUpperInvariant();
            return "?";
        }
    }

    /// <summary>
    /// La console di sviluppo (debug) e' visibile solo in dev e agli admin.
    /// </summary>
    private bool ConsoleVisible => Env == AppEnvironment.Development || (Auth.Current?.IsAdmin ?? false);

    /// <summary>
    /// Subscriptions are attached before the first await, so changes raised during the version and
    /// session checks already reach their handlers.
    /// </summary>
    protected override async Task OnInitializedAsync()
    {
        Nav.LocationChanged += OnLocationChanged;
        Auth.StateChanged += OnAuthStateChanged;
        Entitlements.Changed += OnEntitlementChanged;
        ServerContact.Changed += OnServerContactChanged;

        // Tick ogni 10 minuti: la chip del trial è calcolata al render, senza un re-render periodico il conteggio dei giorni
        // resterebbe fermo finché la sessione resta aperta.
        trialTicker = new System.Timers.Timer(TimeSpan.FromMinutes(10)) { AutoReset = true };
        // Elapsed fires on a thread-pool thread, so the re-render goes through InvokeAsync.
        trialTicker.Elapsed += (_, _) => InvokeAsync(StateHasChanged);
        trialTicker.Start();

        Localizer.Changed += OnLanguageChanged;
        Outdated.Raised += OnClientOutdated;
        VariantNotifier.Changed += OnVariantNoticeChanged;
        // Nickname question changes reuse the variant handler, since both only need a re-render.
        Nicknames.Changed += OnVariantNoticeChanged;

        // Preferences are read here and again by OnAfterRenderAsync each time the gate enters
        // Ready.
        sidebarPinned = Config.GetSidebarPinned();
        logDrawerOpen = Config.GetLogDrawerOpen();
        logDrawerWidth = Config.GetLogDrawerWidth();
        // Seeds the view with entries already recorded, then listens for new ones through
        // OnLogEntry.
        logEntries.AddRange(Log.Snapshot());
        Log.Entry += OnLogEntry;
        // Sets currentPath from the initial URL, since LocationChanged fires only on later
        // navigation.
        UpdateLabel();

        // Controllo versione prima del gate di login: un client fuori dal range supportato non prosegue.
        await RunVersionThenGate();
    }

    /// <summary>
    /// Esegue il check versione e poi passa al gate di login, salvo il caso obsoleto che tiene la versione bloccata finché
    /// non si aggiorna. Lo stato "in verifica" resta visibile mentre il server risponde.
    /// </summary>
    private async Task RunVersionThenGate()
    {
        // The splash stays up until the check returns; versionTarget is then overwritten with
        // whatever the server reported, null included.
        verifying = true;
        gate = Gate.Verifying;
        var decision = await ClientVersion.CheckAsync();
        verifying = false;
        versionTarget = decision.Latest;

        // A blocked client goes to the update screen and stays there until a later check accepts
        // it.
        if (decision.Verdict == ClientVersionVerdict.Blocked)
        {
            gate = Gate.UpdateRequired;
            return;
        }

        // Versione che il server non ha potuto confermare: l'app non prosegue.
        if (decision.Verdict is ClientVersionVerdict.Degraded or ClientVersionVerdict.Unverifiable)
        {
            gate = Gate.VersionUnverified;
            return;
        }

        // Only an accepted version reaches the login gate. Blocked, Degraded and Unverifiable stop above.
        await RunGate();
    }

    /// <summary>
    /// Il client ha saputo in background (da un rifiuto del server) che la sua versione non e' piu' accettata: si passa subito
    /// alla schermata di aggiornamento, senza attendere il prossimo controllo.
    /// </summary>
    private void OnClientOutdated(ClientVersion? latest)
    {
        // The signal can arrive from any thread, so the change runs on the renderer; if the update
        // screen is already up, nothing is touched and an ongoing attempt keeps its progress and
        // message.
        InvokeAsync(() =>
        {
            if (gate == Gate.UpdateRequired)
                return;

            // A null latest keeps the target already known instead of blanking it.
            versionTarget = latest ?? versionTarget;
            gate = Gate.UpdateRequired;
            StateHasChanged();
        });
    }

    /// <summary>
    /// Riverifica la versione, poi scarica e installa tramite <see cref="Updater"/> l'aggiornamento indicato dal server,
    /// mostrando l'avanzamento e l'eventuale esito negativo.
    /// </summary>
    private async Task RunUpdate()
    {
        // Clears the progress and message of any earlier attempt before checking again.
        updating = true;
        updateProgress = 0;
        updateMessageKey = null;

        // Checking first means an install starts only while the server still demands an update and
        // has described a release.
        await RunVersionThenGate();

        // Two ways out: the version is now accepted, so the gate moved past UpdateRequired, or no
        // release is known to install.
        if (gate != Gate.UpdateRequired || ClientVersion.LastRelease is null)
        {
            updating = false;

            // Risalire al gate di login significa che nel frattempo il server non chiede più aggiornamenti: niente messaggio d'errore
            // da mostrare accanto.
            if (gate == Gate.UpdateRequired)
            {
                updateMessageKey = "layout.update.failed";
                updateCode = null;   // nessun download è partito: niente id fresco da confrontare col catalogo
            }

            return;
        }

        // Each progress report is marshalled to the renderer and re-renders, moving both the bar
        // and the button label.
        var result = await Updater.InstallAsync(ClientVersion.LastRelease,
            new Progress<int>(percent => InvokeAsync(() => { updateProgress = percent; StateHasChanged(); })));

        // Maps the installer outcome to a localized message key; Applying needs none, and any
        // unlisted outcome counts as failed.
        updateMessageKey = result switch
        {
            UpdateInstallResult.Applying => null,
            UpdateInstallResult.Refused => "layout.update.refused",
            UpdateInstallResult.NothingToDo => "layout.update.nothing",
            _ => "layout.update.failed",
        };
        // Only a refusal carries a reason, which becomes the diagnostic code shown next to the
        // support address.
        updateCode = result is UpdateInstallResult.Refused refused
            ? UpdateDiagnosticCodes.For(refused.Reason)
            : null;

        // In caso di successo il processo termina con l'installer, quindi questo resta bloccato fino alla chiusura.
        updating = result is UpdateInstallResult.Applying;
    }

    /// <summary>
    /// Il pulsante "riprova" della schermata di aggiornamento richiede davvero il check, così un update che è risultato riuscito
    /// altrove ha l'occasione di chiudersi da solo.
    /// </summary>
    private async Task RecheckVersion()
    {
        await RunVersionThenGate();
    }

    /// <summary>
    /// Registra l'accettazione del consenso diagnostica e procede al gate di login/account.
    /// </summary>
    private async Task AcceptTelemetry()
    {
        // Runs the account resolution from its start, so username and entitlements are read again
        // after the consent is stored.
        TelemetryConsentSvc.Grant();
        gate = await ResolveAuthedGateAsync();
    }

    /// <summary>
    /// Registra il rifiuto del consenso diagnostica e procede. Premere <i>Rifiuta</i> è sempre valido, mai un errore.
    /// </summary>
    private async Task DeclineTelemetry()
    {
        TelemetryConsentSvc.Deny();
        gate = await ResolveAuthedGateAsync();
    }

    /// <summary>
    /// Decide lo stato dell'app all'avvio: sessione valida da verificare online, offline, oppure login richiesto.
    /// La pagina resta bloccata finché non c'è un account.
    /// </summary>
    private async Task RunGate()
    {
        // Shows the splash while waiting, like RunVersionThenGate; any result other than
        // Authenticated or Offline leads to the login screen.
        verifying = true;
        gate = Gate.Verifying;
        var result = await Auth.StartOnlineSessionAsync();
        verifying = false;
        gate = result switch
        {
            StartupAuth.Authenticated => await ResolveAuthedGateAsync(),
            StartupAuth.Offline => Gate.Offline,
            _ => Gate.NeedsLogin,
        };
    }

    /// <summary>
    /// Riprova, a richiesta dell'utente, il controllo online della sessione (dalla pagina offline e da quella di verifica fallita).
    /// </summary>
    private async Task Reverify()
    {
        await RunGate();
    }

    /// <summary>
    /// Con una sessione valida legge l'account dal server: senza username si chiede di sceglierlo, con verifica fallita si
    /// mostra la pagina offline o quella d'errore. Una verifica che fallisce non è mai confermata.
    /// </summary>
    private async Task<Gate> ResolveAuthedGateAsync()
    {
        // The account read comes first, so the consent screen only appears once the server has
        // confirmed the account.
        var result = await Account.GetUsernameAsync();
        if (result is not UsernameResult.Ok ok)
        {
            // A failure without its own code is logged and stored as "unknown", and IsNetworkError
            // judges that code like any other.
            var code = result is UsernameResult.Failure f ? f.Code : "unknown";
            ActivityLog.Warn($"Verifica dell'account non riuscita all'avvio [{code}]");
            verifyFailureCode = code;

            // Network-type codes show the offline screen; every other code shows the error screen
            // with the code.
            return AuthService.IsNetworkError(code) ? Gate.Offline : Gate.VerifyFailed;
        }

        verifyFailureCode = null;

        // Consenso diagnostica: va chiesto in tutti i casi, non solo con username assente.
        if (TelemetryConsentSvc.State == TelemetryConsent.Unknown)
            return Gate.ConsentPrompt;

        // Porta tutti gli utenti autenticati dentro l'app, anche il blocco tracker, lo vedono con il paywall al posto di
        // NeedsLogin, e possono salvarsi lo username senza dover cercare l'url della pagina.
        var snap = await Entitlements.GetAsync();
        // Unknown entitlements leave trackerBlocked false; only a known snapshot with the tracker
        // off blocks, so Known=true with TrackerEnabled=false gives true.
        trackerBlocked = snap.Known && !snap.Entitlement.TrackerEnabled;
        // A blank username turns into the username screen inside ReadyWith.
        return ReadyWith(ok.Username);
    }

    /// <summary>
    /// Uses the same rule as ResolveAuthedGateAsync, applied on the renderer so the flag and the
    /// re-render happen together.
    /// </summary>
    private void OnEntitlementChanged() => InvokeAsync(() =>
    {
        var snap = Entitlements.Current;
        trackerBlocked = snap.Known && !snap.Entitlement.TrackerEnabled;
        StateHasChanged();
    });

    /// <summary>
    /// Each contact-state change starts or stops the one-second ticker before re-rendering.
    /// </summary>
    private void OnServerContactChanged() => InvokeAsync(() =>
    {
        SyncWarnTicker();
        StateHasChanged();
    });

    /// <summary>
    /// Tempo residuo prima del blocco automatico in minuti e secondi, mai negativo.
    /// </summary>
    private string Countdown()
    {
        // For example, 125 seconds gives "02:05", and since TotalMinutes is used, 65 minutes shows
        // "65:00" instead of wrapping at the hour; a negative span shows as "00:00".
        var left = ServerContact.TimeUntilBlock;
        if (left < TimeSpan.Zero)
            left = TimeSpan.Zero;
        return $"{(int)left.TotalMinutes:00}:{left.Seconds:00}";
    }

    /// <summary>
    /// Il timer di stato del server è un osservatore PASSIVO: il ticker del conto alla rovescia deve esistere solo
    /// mentre lo stato è <c>Warn</c>, altrimenti gira per l'intera sessione.
    /// </summary>
    private void SyncWarnTicker()
    {
        var warn = ServerContact.State == ServerContactState.Warn;
        // Creates the ticker once on entering Warn and disposes it on leaving; repeated Warn
        // notifications find the existing timer and create no second one.
        if (warn && warnTicker is null)
        {
            warnTicker = new System.Timers.Timer(TimeSpan.FromSeconds(1)) { AutoReset = true };
            warnTicker.Elapsed += (_, _) => InvokeAsync(StateHasChanged);
            warnTicker.Start();
        }
        else if (!warn && warnTicker is not null)
        {
            warnTicker.Dispose();
            warnTicker = null;
        }
    }

    /// <summary>
    /// Con username valido lo memorizza (anche nella cache locale) e porta a <c>Ready</c>; senza, chiede di sceglierlo.
    /// </summary>
    private Gate ReadyWith(string username)
    {
        // Null, empty or whitespace-only names all count as missing.
        if (string.IsNullOrWhiteSpace(username))
            return Gate.NeedsUsername;

        accountUsername = username;
        // Stored both in Config and in the field the header reads.
        Config.SetAccountUsername(username);
        return Gate.Ready;
    }

    private async Task OnUsernameSet()
    {
        // Ready is set before the read, so the app opens even if the follow-up read fails; in that
        // case accountUsername keeps its earlier value.
        gate = Gate.Ready;
        if (await Account.GetUsernameAsync() is UsernameResult.Ok ok
            && !string.IsNullOrWhiteSpace(ok.Username))
            Config.SetAccountUsername(accountUsername = ok.Username);
        StateHasChanged();
    }

    private async Task ToggleAcctMenu()
    {
        acctMenuOpen = !acctMenuOpen;
        // Opening fetches entitlements so the badge and plan line reflect the server; closing
        // makes no request.
        if (acctMenuOpen) await Entitlements.GetAsync();
    }
    private void CloseAcctMenu() => acctMenuOpen = false;

    /// <summary>
    /// Badge del piano nella chip dell'header, o <c>null</c> se l'entitlement non è noto: nessun badge sopra stime.
    /// Senza tracker niente piano, a prescindere dallo stato dell'abbonamento.
    /// </summary>
    private string? PlanBadge
    {
        get
        {
            var snap = Entitlements.Current;
            if (!snap.Known)
                return null;
            if (!snap.Entitlement.TrackerEnabled)
                return Localizer["layout.plan.none"];
            // Trial takes priority over the AI plan name; a null State makes the comparison false
            // and skips this case.
            if (snap.State?.App.Status == SubscriptionStatus.Trial)
                return Localizer["layout.plan.trial"];
            // The AI plan name replaces the base label only when AI is enabled and a plan object
            // is present.
            return snap.Entitlement.AiEnabled && snap.AiPlan is not null
                ? snap.AiPlan.NameIn(Localizer.Current)
                : Localizer["layout.plan.base"];
        }
    }

    /// <summary>
    /// Riga di piano del menu a tendina: nome del piano attivo + eventuale AI, <c>null</c> se l'entitlement non è
    /// noto.
    /// </summary>
    private string? PlanSummary
    {
        get
        {
            var snap = Entitlements.Current;
            if (!snap.Known)
                return null;
            if (!snap.Entitlement.TrackerEnabled)
                return Localizer["layout.acct.no_plan"];
            if (snap.State?.App.Status == SubscriptionStatus.Trial)
                return Localizer["account.sub.plan.trial"];
            // A missing app plan yields an empty string; with AI on, plans named A and B give "A +
            // B".
            var app = snap.AppPlan?.NameIn(Localizer.Current) ?? "";
            return snap.Entitlement.AiEnabled && snap.AiPlan is not null
                ? app + " + " + snap.AiPlan.NameIn(Localizer.Current)
                : app;
        }
    }
    /// <summary>
    /// Each navigation closes the menu first so it is not left open over the new page.
    /// </summary>
    private void GoAccount() { acctMenuOpen = false; Nav.NavigateTo("account"); }
    private void GoPlans() { acctMenuOpen = false; Nav.NavigateTo("piani"); }
    private async Task DoLogoutFromChip() { acctMenuOpen = false; await Auth.LogoutAsync(); }

    /// <summary>
    /// Reagisce a login e logout ricalcolando il gate. L'eccezione e' gestita da <see cref="SafeInvoke"/>: senza, un eventuale
    /// errore uscirebbe come <c>async void</c> e chiuderebbe il processo.
    /// </summary>
    private void OnAuthStateChanged()
    {
        MelraNo.Core.Diagnostics.SafeInvoke.Run(async () =>
        {
            // Logout: la conversazione AI dell'utente precedente va svuotata.
            if (!Auth.IsAuthenticated)
                Conversation.Clear();
            // A login goes through the full account resolution, including the consent and username
            // screens; a logout returns straight to the login screen.
            gate = Auth.IsAuthenticated ? await ResolveAuthedGateAsync() : Gate.NeedsLogin;
            // The event can fire off the render thread, hence InvokeAsync for the re-render.
            await InvokeAsync(StateHasChanged);
        }, Reporter, "auth");
    }

    private void OnLanguageChanged() => InvokeAsync(StateHasChanged);

    protected override async Task OnAfterRenderAsync(bool firstRender)
    {
        // The theme is applied by script only after the first render, when JS interop is
        // available.
        if (firstRender)
            await JS.InvokeVoidAsync("melrano.setTheme", Config.GetTheme());

        // Le preferenze vengono rilette una volta uscito il gate. Al primo avvio porta all'import, una volta sola per device:
        // il flag viene scritto prima di navigare.
        if (gate == Gate.Ready && !accountPrefsLoaded)
        {
            // The flag is set before any await, so a render completing during these calls does not
            // start a second reload.
            accountPrefsLoaded = true;
            await JS.InvokeVoidAsync("melrano.setTheme", Config.GetTheme());
            sidebarPinned = Config.GetSidebarPinned();
            logDrawerOpen = Config.GetLogDrawerOpen();
            logDrawerWidth = Config.GetLogDrawerWidth();
            // Re-render so the reloaded sidebar and drawer settings take effect.
            StateHasChanged();

            if (!Config.IsTutorialSeen("first-run"))
            {
                Config.MarkTutorialSeen("first-run");
                Nav.NavigateTo("import");
            }
            else if (tutorial is not null)
            {
                // Negli avvii successivi il tutorial valuta da sé cosa mostrare.
                await tutorial.EvaluateAsync();
            }
        }
        else if (gate != Gate.Ready)
        {
            // Leaving Ready, for example on logout, clears the flag so preferences are read again
            // the next time the gate enters Ready.
            accountPrefsLoaded = false;
        }

        // Runs once per component lifetime: chromeInitialized is never reset, so the shortcut and
        // resize hooks are registered a single time, even across logout and login.
        if (gate == Gate.Ready && !chromeInitialized)
        {
            chromeInitialized = true;
            // The JSInvokable methods of this class are reachable from script through this
            // reference, which Dispose releases.
            selfRef = DotNetObjectReference.Create(this);
            await JS.InvokeVoidAsync("melrano.registerPinShortcut", selfRef);
            await JS.InvokeVoidAsync("melrano.maybePinHint", sidebarPinned);
            await JS.InvokeVoidAsync("melrano.enableLogResize", selfRef);
        }
    }

    private void TogglePin()
    {
        sidebarPinned = !sidebarPinned;
        // Persisted right away, so the pinned state survives a restart.
        Config.SetSidebarPinned(sidebarPinned);
    }

    [JSInvokable]
    public Task TogglePinFromJs()
    {
        TogglePin();
        // A call from script does not trigger Blazor's automatic re-render, so one is requested
        // here.
        return InvokeAsync(StateHasChanged);
    }

    private void OnLocationChanged(object? sender, LocationChangedEventArgs e)
    {
        // currentPath must change before the re-render, because the exempt-page and flush rules
        // read it.
        UpdateLabel();
        // Navigazione utente = attività.
        ServerContact.NotifyActivity();
        sectionBoundary?.Recover(); // navigating away clears the per-section safety-net
        StateHasChanged();
    }

    private void UpdateLabel()
    {
        // For example, a relative path "piani/?tab=x" splits to "piani/" and trims to "piani"; the
        // root page gives an empty string.
        var rel = Nav.ToBaseRelativePath(Nav.Uri).Split('?')[0].Trim('/');
        currentPath = rel;
    }

    private void OnLogEntry(LogEntry entry) => InvokeAsync(() =>
    {
        logEntries.Add(entry);
        // Each entry past 500 drops the oldest one, so the list holds the most recent 500.
        if (logEntries.Count > LogViewCap)
            logEntries.RemoveAt(0);
        StateHasChanged();
    });

    private void ToggleLogDrawer()
    {
        logDrawerOpen = !logDrawerOpen;
        Config.SetLogDrawerOpen(logDrawerOpen);
    }

    private void SetDepth(LogLevel level)
    {
        // The entry loop filters by the reader's minimum, so this also changes what the drawer
        // shows; the choice is saved in Config.
        Log.MinLevel = level;
        Config.SetLogMinLevel(level);
    }

    private void ClearLog()
    {
        Log.Clear();
        // The local list is a separate copy seeded from Snapshot and fed by OnLogEntry, so it is
        // emptied as well.
        logEntries.Clear();
    }

    [JSInvokable]
    public void SaveLogWidthFromJs(int px)
    {
        // Values outside the configured range are pinned to the nearest bound before being stored.
        logDrawerWidth = Math.Clamp(px, AppConfig.LogDrawerWidthMin, AppConfig.LogDrawerWidthMax);
        Config.SetLogDrawerWidth(logDrawerWidth);
    }

    // CSS-Klassen, nicht auslokalisierte Tags (akzeptiert).
    private static string LevelClass(LogLevel level) => level switch
    {
        LogLevel.Ok => "ok",
        LogLevel.Warn => "warn",
        LogLevel.Error => "err",
        _ => "info",
    };

    /// <summary>
    /// Three-letter tags; Info and any other level map to INF.
    /// </summary>
    private static string LevelTag(LogLevel level) => level switch
    {
        LogLevel.Ok => "OK",
        LogLevel.Warn => "WRN",
        LogLevel.Error => "ERR",
        _ => "INF",
    };

    /// <summary>
    /// Mirrors the subscriptions made in OnInitializedAsync; warnTicker is null unless the contact
    /// state is currently Warn, and disposing the timers stops their Elapsed callbacks.
    /// </summary>
    public void Dispose()
    {
        Nav.LocationChanged -= OnLocationChanged;
        Auth.StateChanged -= OnAuthStateChanged;
        Entitlements.Changed -= OnEntitlementChanged;
        ServerContact.Changed -= OnServerContactChanged;
        warnTicker?.Dispose();
        trialTicker?.Dispose();
        Localizer.Changed -= OnLanguageChanged;
        Outdated.Raised -= OnClientOutdated;
        VariantNotifier.Changed -= OnVariantNoticeChanged;
        Nicknames.Changed -= OnVariantNoticeChanged;
        Log.Entry -= OnLogEntry;
        selfRef?.Dispose();
    }

    /// <summary>
    /// Shared by variant notices and nickname questions, since both only need a re-render.
    /// </summary>
    private void OnVariantNoticeChanged() => InvokeAsync(StateHasChanged);

    /// <summary>
    /// Apre la pagina Contatti col messaggio precompilato sulla variante (o lo username non ancora scelto se del caso):
    /// si arriva da un banner che può comparire senza azione dell'utente.
    /// </summary>
    private void OpenVariantContact()
    {
        var notice = VariantNotifier.Current;
        // A notice dismissed in the meantime leaves nothing to prefill.
        if (notice is null)
            return;

        var label = ParserRegistry.Label(notice.PlatformCode);
        var unclaimed = notice.Kind == UnsupportedVariantNotifier.NoticeKind.UnclaimedNickname;

        // The subject gets the platform label, the message gets the label and file name, and the
        // notice's sample travels as the attachment.
        Support.SetPrefill(new SupportService.ContactPrefill(
            string.Format(Localizer[unclaimed ? "unclaimed.contact.subject" : "variant.contact.subject"], label),
            string.Format(Localizer[unclaimed ? "unclaimed.contact.message" : "variant.contact.message"], label, notice.FileName),
            Attachment: notice.Sample));

        // Dismissed before navigating, so the banner is gone when the contact page renders.
        VariantNotifier.Dismiss();
        Nav.NavigateTo("contatti");
    }

    /// <summary>
    /// Screens the layout can show; only Ready renders the app, and every other value replaces it
    /// entirely.
    /// </summary>
    private enum Gate { UpdateRequired, VersionUnverified, ConsentPrompt, Verifying, Offline, VerifyFailed, NeedsLogin, NeedsUsername, Ready }

    /// <summary>
    /// Starts at Verifying so the splash shows on the first render, before the awaited checks in
    /// OnInitializedAsync finish.
    /// </summary>
    private Gate gate = Gate.Verifying;
    /// <summary>
    /// True while a version or session check is awaited; it disables the retry and install buttons.
    /// </summary>
    private bool verifying;
    private ClientVersion? versionTarget;
    /// <summary>
    /// True from the start of RunUpdate until its outcome is known; it stays true only when the
    /// installer is applying.
    /// </summary>
    private bool updating;
    /// <summary>
    /// Percentage reported by the installer, reset to 0 at each attempt.
    /// </summary>
    private int updateProgress;
    /// <summary>
    /// Localization key of the last update outcome; null means no message is shown.
    /// </summary>
    private string? updateMessageKey;
    /// <summary>
    /// Diagnostic code derived from a refusal reason, shown only together with an outcome message.
    /// </summary>
    private string? updateCode;
    /// <summary>
    /// True only when a known entitlement has the tracker disabled; RenderSection reads it and
    /// passes it down as a cascading value.
    /// </summary>
    private bool trackerBlocked;
    private System.Timers.Timer? warnTicker;
    private System.Timers.Timer? trialTicker;
    private bool acctMenuOpen;
    private string? accountUsername;
    /// <summary>
    /// Base-relative path without query or surrounding slashes, kept current by UpdateLabel.
    /// </summary>
    private string currentPath = "";
    private bool sidebarPinned;
    /// <summary>
    /// Guards the one-time script registration in OnAfterRenderAsync.
    /// </summary>
    private bool chromeInitialized;
    private DotNetObjectReference<MainLayout>? selfRef;
    private bool logDrawerOpen;
    /// <summary>
    /// Starts at the configured default until Config or script supplies a width.
    /// </summary>
    private int logDrawerWidth = AppConfig.LogDrawerWidthDefault;
    /// <summary>
    /// Most entries kept in the drawer's local list.
    /// </summary>
    private const int LogViewCap = 500;

    private readonly List<LogEntry> logEntries = [];

    /// <summary>
    /// Set by the render's reference capture; null until the app has rendered once.
    /// </summary>
    private SectionErrorBoundary? sectionBoundary;

    // Overlay del tutorial, catturato dal render per valutarlo dopo il caricamento delle preferenze.
    private TutorialOverlay? tutorial;
    /// <summary>
    /// Tracks whether preferences were reloaded since the gate last entered Ready;
    /// OnAfterRenderAsync clears it whenever the gate is anything else.
    /// </summary>
    private bool accountPrefsLoaded;

    /// <summary>
    /// Codice d'errore della verifica account mostrato dalla pagina di errore, <c>null</c> se la verifica è riuscita.
    /// </summary>
    private string? verifyFailureCode;
}
