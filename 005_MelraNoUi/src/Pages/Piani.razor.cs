/*
 * Builds the plans page by hand into a render tree and runs its billing actions: buying a plan or
 * credit pack, adding, changing or removing the AI plan, cancelling or reactivating renewal,
 * updating the card and applying a referral code. Load fills the shared state that BuildRenderTree
 * reads (entitlement snapshot, packs, top-up eligibility, billing summary, withdrawable count),
 * and most actions end by calling it again. A purchase needs a complete billing profile first;
 * when one is missing, the profile modal opens and ProfileSaved resumes the purchase or plan
 * change that was stopped. When a payment page opens outside the app, a wait starts, and a
 * five-second timer, app reactivation and a copy saved in Dispose let the page see the payment
 * arrive. Plan changes first ask the server for a preview, whose answer picks a scheduled change,
 * an immediate charge that needs consent, or a direct apply.
 */
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;
using Microsoft.AspNetCore.Components.Web;
using MelraNo.Cloud.Credits;
using MelraNo.Cloud.Auth;
using MelraNo.Cloud.Subscriptions;
using MelraNo.Core.Diagnostics;
using MelraNo.Core.Localization;
using MelraNo.Core.Subscriptions;
using MelraNo.Cloud.Withdrawal;
using MelraNo.Ui.Components;
using MelraNo.Ui.Localization;
using MelraNo.Ui.Services;

namespace MelraNo.Ui.Pages;

/// <summary>The plans page: the app and AI plan rows, the credit packs, plan changes and
/// the billing notices (past due, renewal canceled, missing fiscal code).</summary>
[Route("/piani")]
public class Piani : ComponentBase, IDisposable
{
    /// <summary>
    /// Credit cost of the offered analysis, set on each Load. While it is null, QuotaText returns
    /// null, so pack cards show no analysis count.
    /// </summary>
    private long? analysisCost;

    /// <summary>
    /// Its Activated event runs OnAppActivated. The handler is attached in OnInitializedAsync and
    /// detached in Dispose, so a disposed page gets no further calls from the broker.
    /// </summary>
    [Inject] private MelraNo.Ui.Services.AppActivationBroker Activation { get; set; } = null!;

    [Inject] private AuthService Auth { get; set; } = null!;

    /// <summary>
    /// Carries a payment wait across page instances: Dispose saves a wait that is still open, and
    /// OnInitializedAsync takes it back for the signed-in user.
    /// </summary>
    [Inject] private PaymentWaitStore Waits { get; set; } = null!;

    /// <summary>
    /// Used only to read the remaining count that the trial purchase confirmation shows.
    /// </summary>
    [Inject] private TrialCounter Trial { get; set; } = null!;

    [Inject] private IActivityLog Log { get; set; } = null!;

    [Inject] private NavigationManager Nav { get; set; } = null!;

    [Inject] private WithdrawalService Withdrawal { get; set; } = null!;

    [Inject] private BillingService Billing { get; set; } = null!;

    [Inject] private ILocalizer L { get; set; } = null!;

    /// <summary>
    /// Supplies the packs, the analysis costs and the balance. The balance is how a pack payment is
    /// proven to have arrived.
    /// </summary>
    [Inject] private CreditBalanceService Credits { get; set; } = null!;

    /// <summary>
    /// Provides the snapshot, plus the ExpectChange, ChangePending and ExpectedChangeArrived
    /// signals that the payment wait polls.
    /// </summary>
    [Inject] private EntitlementService Entitlements { get; set; } = null!;

    /// <summary>
    /// Starts as Unknown. Until a Load returns a known snapshot, the page shows the loading line or
    /// the retry card, and the paid, canceling and past-due checks all return false because each
    /// requires snapshot.Known.
    /// </summary>
    private EntitlementSnapshot snapshot = EntitlementSnapshot.Unknown;
    private IReadOnlyList<CreditPack> packs = Array.Empty<CreditPack>();
    /// <summary>
    /// Recomputed by TopUpGate in Load and LoadState. Allowed and Unlimited turn the pack buttons
    /// on, and the other values choose the gate message shown next to the packs.
    /// </summary>
    private TopUpEligibility topUp = TopUpEligibility.Unknown;
    private bool loading = true;
    /// <summary>
    /// True while a checkout or plan change request runs. It disables the plan and pack buttons so
    /// a second purchase cannot start.
    /// </summary>
    private bool busy;
    /// <summary>
    /// Code of the card whose button shows the busy spinner. For an app-plus-AI purchase it holds
    /// the AI code, so the spinner sits on the AI card that was pressed.
    /// </summary>
    private string? busyKey;
    /// <summary>
    /// Starts from the machine's region. Load and ProfileSaved replace it with the billing
    /// profile's country, and the value is sent with each checkout.
    /// </summary>
    private string country = DefaultCountry();
    /// <summary>
    /// Either "monthly" or "annual". The tabs set it, prices follow it, and subscription checkouts
    /// and fallback purchases send it.
    /// </summary>
    private string period = "monthly";
    /// <summary>
    /// Lets only the first Load copy the billing period from the snapshot. Later reloads keep
    /// whatever tab the player picked.
    /// </summary>
    private bool periodSeeded;
    private string referralCode = "";
    private bool referralBusy;
    private string? referralMessage;

    /// <summary>
    /// True from the moment an external payment page opens until StopWatching runs. Together with
    /// waitOpenUntil it marks an open wait, which OnAppActivated checks and Dispose saves.
    /// </summary>
    private bool checkoutStarted;
    /// <summary>
    /// UTC end of the wait window. After it passes, an app activation closes the wait instead of
    /// checking for the payment again.
    /// </summary>
    private DateTime? waitOpenUntil;
    /// <summary>
    /// Set while an activation check is awaiting the server, so a second activation during that
    /// time does nothing.
    /// </summary>
    private bool activationCheck;
    /// <summary>
    /// Set during the manual refresh in the outcome popup. The popup receives it, and it makes
    /// repeated clicks return early.
    /// </summary>
    private bool refreshing;
    /// <summary>
    /// Polls every five seconds while a wait is being watched. Null means no polling, and both
    /// OnAppActivated and the tick itself test for that.
    /// </summary>
    private System.Timers.Timer? pendingTicker;
    /// <summary>
    /// The single result popup. Actions clear or replace it, so only the latest result is shown.
    /// </summary>
    private OutcomePopup? outcome;
    /// <summary>
    /// What to congratulate when the awaited payment lands. When it is null, the wait still ends on
    /// arrival but shows no popup, as after an immediate plan change.
    /// </summary>
    private AwaitedPayment? awaited;
    private bool cardBusy;
    private string? cardMessage;
    /// <summary>
    /// Set once the card update page opens. It routes the next activation to CheckAfterExternal and
    /// stays set until the subscription is neither past due nor canceling.
    /// </summary>
    private bool externalOpened;
    /// <summary>
    /// Server billing summary, or null when it was not read or was refused. Null also means no
    /// billing profile, which sends every purchase to the profile form first.
    /// </summary>
    private BillingSummary? summary;
    private bool pendingCancel;
    private bool cancelBusy;
    private string? cancelError;
    private bool reactivateBusy;
    private string? reactivateMessage;
    /// <summary>
    /// Purchase waiting for the trial confirmation. Start stores the purchase kind in Code and the
    /// plan code in Tier, and ConfirmTrialBuy passes them back to StartNow in that order.
    /// </summary>
    private (string Code, string Tier, string Period, string? AiCode)? pendingTrial;
    /// <summary>
    /// Remaining trial count read when the confirmation opened. Null or zero switches the modal to
    /// the sentence without a number.
    /// </summary>
    private int? pendingTrialLeft;
    /// <summary>
    /// Preview of a change that takes effect at period end, waiting for confirmation. Removing
    /// marks a move to a plan with a zero monthly price.
    /// </summary>
    private (SubscriptionPlan Tier, ChangePlanPreviewResult.Ok Quote, bool Removing)? pendingScheduled;
    private bool schedulingBusy;
    private bool cancelChangeBusy;
    /// <summary>
    /// Immediate-charge preview waiting for consent. It is set only when the quote has a QuoteId,
    /// and ConfirmChange relies on that.
    /// </summary>
    private (SubscriptionPlan Tier, ChangePlanPreviewResult.Ok Quote, bool AddingAi)? pendingChange;
    /// <summary>
    /// Bound to the consent checkbox. The pay button stays disabled until it is true, and it resets
    /// whenever a quote is closed.
    /// </summary>
    private bool consentGiven;
    private bool confirming;
    private string? confirmError;
    private bool profileOpen;
    /// <summary>
    /// Purchase to resume after the billing profile is saved, with the same slot layout as
    /// pendingTrial.
    /// </summary>
    private (string Code, string Tier, string Period, string? AiCode)? profilePurchase;
    /// <summary>
    /// Plan change to resume after the profile is saved. Each caller of OpenProfile sets at most
    /// one of this and profilePurchase.
    /// </summary>
    private SubscriptionPlan? profileChange;
    /// <summary>
    /// Count of purchases the player can still withdraw from. A positive value shows the card that
    /// links to the withdrawal section.
    /// </summary>
    private int withdrawablePurchases;

    /// <summary>
    /// Writes the header and tabs, then one of the loading line, the retry card or the catalogue,
    /// and then the modals. Sequence numbers are fixed literals per call site because the renderer
    /// matches frames between renders by them. Conditional blocks keep their numbers whether they
    /// render or not, so existing numbers should stay unchanged.
    /// </summary>
    protected override void BuildRenderTree(RenderTreeBuilder builder)
    {
        builder.OpenElement(0, "div");
        builder.AddAttribute(1, "class", "page-head");
        builder.OpenElement(2, "h1");
        builder.AddContent(3, L["plans.title"]);
        builder.CloseElement();
        // The tabs are hidden while loading or when the state is unknown, because prices only
        // appear inside the catalogue.
        if (!loading && snapshot.Known)
        {
            builder.OpenElement(4, "div");
            builder.AddAttribute(5, "class", "ia-head-actions");
            builder.AddAttribute(6, "role", "group");
            builder.AddAttribute(7, "aria-label", L["plans.period"]);
            PeriodTab(builder, "monthly", L["plans.period.monthly"]);
            PeriodTab(builder, "annual", L["plans.period.annual"]);
            builder.CloseElement();
        }
        builder.CloseElement();

        builder.OpenElement(8, "p");
        builder.AddAttribute(9, "class", "muted");
        builder.AddAttribute(10, "style", "max-width:720px");
        builder.AddContent(11, L["plans.intro"]);
        builder.CloseElement();
        builder.OpenElement(12, "p");
        builder.AddAttribute(13, "class", "muted");
        builder.AddAttribute(14, "style", "max-width:720px");
        builder.AddContent(15, L["plans.sales_area"]);
        builder.CloseElement();

        if (loading)
        {
            builder.OpenElement(16, "p");
            builder.AddAttribute(17, "class", "muted");
            builder.AddContent(18, L["plans.loading"]);
            builder.CloseElement();
        }
        else if (!snapshot.Known)
        {
            builder.OpenElement(19, "div");
            builder.AddAttribute(20, "class", "card");
            builder.AddAttribute(21, "style", "max-width:680px");
            builder.OpenElement(22, "p");
            builder.AddAttribute(23, "style", "margin:0 0 10px");
            builder.AddContent(24, L["plans.unavailable"]);
            builder.CloseElement();
            builder.OpenElement(25, "button");
            builder.AddAttribute(26, "class", "btn primary");
            // Retry calls Load with force set. On success the snapshot becomes known and the
            // catalogue replaces this card.
            builder.AddAttribute(27, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, Reload));
            builder.AddContent(28, L["plans.retry"]);
            builder.CloseElement();
            builder.CloseElement();
        }
        else
        {
            RenderCatalogue(builder);
        }

        // Each modal helper returns at once when its own state field is empty, so calling all of
        // them on every render draws only the open ones. Placing them after the body lets them
        // overlay it.
        RenderTrialConfirm(builder);
        RenderScheduledConfirm(builder);
        if (profileOpen)
        {
            RenderProfile(builder);
        }
        RenderCancelConfirm(builder);
        RenderChangeConfirm(builder);
        RenderOutcome(builder);
    }

    /// <summary>
    /// A click only assigns period. The EventCallback re-renders the component, so price labels,
    /// monthly equivalents and the period sent with later subscription checkouts all follow the
    /// selected tab.
    /// </summary>
    private void PeriodTab(RenderTreeBuilder builder, string value, string label)
    {
        builder.OpenElement(0, "button");
        builder.AddAttribute(1, "class", "btn " + (period == value ? "tab-on" : ""));
        builder.AddAttribute(2, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => period = value));
        builder.AddContent(3, label);
        builder.CloseElement();
    }

    /// <summary>
    /// Writes nothing for null text, so setting a message field back to null removes its paragraph.
    /// </summary>
    private static void Note(RenderTreeBuilder builder, string cssClass, string style, string? text)
    {
        if (text is null)
        {
            return;
        }

        builder.OpenElement(0, "p");
        builder.AddAttribute(1, "class", cssClass);
        builder.AddAttribute(2, "style", style);
        builder.AddContent(3, text);
        builder.CloseElement();
    }

    /// <summary>
    /// Stacks the notice cards (past due, missing fiscal code, renewal canceled, manage), then the
    /// discount and referral boxes, the app and AI plan rows, the packs and the withdrawal link.
    /// The notices are tested independently, so a past-due subscription that also lacks a fiscal
    /// code shows both cards.
    /// </summary>
    private void RenderCatalogue(RenderTreeBuilder builder)
    {
        if (AppPastDue)
        {
            builder.OpenElement(0, "div");
            builder.AddAttribute(1, "class", "card");
            builder.AddAttribute(2, "style", "max-width:680px;margin-bottom:14px;border-color:var(--bordeaux)");
            builder.OpenElement(3, "p");
            builder.AddAttribute(4, "style", "margin:0 0 10px");
            builder.AddContent(5, L["plans.past_due.notice"]);
            builder.CloseElement();
            builder.OpenElement(6, "button");
            builder.AddAttribute(7, "class", "btn primary" + (cardBusy ? " is-busy" : ""));
            builder.AddAttribute(8, "disabled", cardBusy);
            builder.AddAttribute(9, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, StartCardUpdate));
            builder.AddContent(10, L["plans.past_due.card"]);
            builder.CloseElement();
            Note(builder, "bk-feedback", "margin:8px 0 0", cardMessage);
            builder.CloseElement();
        }

        if (FiscalCodeMissing)
        {
            builder.OpenElement(11, "div");
            builder.AddAttribute(12, "class", "card");
            builder.AddAttribute(13, "style", "max-width:680px;margin-bottom:14px;border-color:var(--bordeaux)");
            builder.OpenElement(14, "p");
            builder.AddAttribute(15, "style", "margin:0 0 10px");
            builder.AddContent(16, L["plans.fiscal_code.notice"]);
            builder.CloseElement();
            builder.OpenElement(17, "button");
            builder.AddAttribute(18, "class", "btn primary");
            builder.AddAttribute(19, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => OpenProfile()));
            builder.AddContent(20, L["plans.fiscal_code.fix"]);
            builder.CloseElement();
            builder.CloseElement();
        }

        if (AppCanceling)
        {
            builder.OpenElement(21, "div");
            builder.AddAttribute(22, "class", "card");
            builder.AddAttribute(23, "style", "max-width:680px;margin-bottom:14px;border-color:var(--amber)");
            builder.OpenElement(24, "p");
            builder.AddAttribute(25, "style", "margin:0 0 10px");
            // Uses the app subscription's expiry date, or "-" when there is none.
            builder.AddContent(26, string.Format(L["plans.canceling.notice"], When(snapshot.State?.App.ExpiresAtUtc)));
            builder.CloseElement();
            builder.OpenElement(27, "button");
            builder.AddAttribute(28, "class", "btn primary" + (reactivateBusy ? " is-busy" : ""));
            builder.AddAttribute(29, "disabled", reactivateBusy);
            builder.AddAttribute(30, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, Reactivate));
            builder.AddContent(31, L["plans.canceling.reactivate"]);
            builder.CloseElement();
            Note(builder, "bk-feedback", "margin:8px 0 0", reactivateMessage);
            builder.CloseElement();
        }

        // Shown only for a subscription whose renewal is still on. While renewal is off, the
        // reactivate card above takes its place.
        if (summary is { HasSubscription: true, Canceling: false } billing)
        {
            builder.OpenElement(32, "div");
            builder.AddAttribute(33, "class", "card");
            builder.AddAttribute(34, "style", "max-width:680px;margin-bottom:14px");
            builder.OpenElement(35, "h2");
            builder.AddAttribute(36, "style", "margin:0 0 4px");
            builder.AddContent(37, L["plans.manage.title"]);
            builder.CloseElement();
            builder.OpenElement(38, "p");
            builder.AddAttribute(39, "class", "muted");
            builder.AddAttribute(40, "style", "margin:0 0 10px");
            // While the subscription is past due, the renewal date gives way to the unpaid text,
            // and the cancel button below switches to the cancel-now wording.
            builder.AddContent(41, AppPastDue
                ? L["plans.manage.unpaid"]
                : string.Format(L["plans.manage.renews"], When(billing.PeriodEndUtc)));
            builder.CloseElement();
            if (billing.PendingChange is { } pending)
            {
                builder.OpenElement(42, "p");
                builder.AddAttribute(43, "style", "margin:0 0 10px");
                builder.AddContent(44, PendingChangeText(pending));
                builder.CloseElement();
            }

            builder.OpenElement(45, "div");
            builder.AddAttribute(46, "style", "display:flex;gap:8px;flex-wrap:wrap");
            // The cancel-change and cancel buttons each disable the other while its request runs,
            // so this card never sends the two calls at the same time.
            if (billing.PendingChange is not null)
            {
                builder.OpenElement(47, "button");
                builder.AddAttribute(48, "class", "btn" + (cancelChangeBusy ? " is-busy" : ""));
                builder.AddAttribute(49, "disabled", cancelChangeBusy || cancelBusy);
                builder.AddAttribute(50, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, CancelScheduledChange));
                builder.AddContent(51, L["plans.manage.cancel_change"]);
                builder.CloseElement();
            }
            builder.OpenElement(52, "button");
            builder.AddAttribute(53, "class", "btn");
            builder.AddAttribute(54, "disabled", cancelBusy || cancelChangeBusy);
            builder.AddAttribute(55, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, OpenCancel));
            builder.AddContent(56, L[AppPastDue ? "plans.manage.cancel_now" : "plans.manage.cancel"]);
            builder.CloseElement();
            builder.CloseElement();
            builder.CloseElement();
        }

        // Always rendered and handed the pending discount, which may be null.
        builder.OpenComponent<DiscountBox>(57);
        builder.AddComponentParameter(58, "Discount", snapshot.PendingDiscount);
        builder.CloseComponent();

        // Shown only when there is no pending discount and the summary has no subscription. A
        // summary that failed to load counts as having no subscription.
        if (snapshot.PendingDiscount is null && summary is not { HasSubscription: true })
        {
            builder.OpenElement(59, "div");
            builder.AddAttribute(60, "class", "card");
            builder.AddAttribute(61, "style", "max-width:680px;margin-bottom:14px");
            builder.OpenElement(62, "h2");
            builder.AddAttribute(63, "style", "margin:0 0 4px");
            builder.AddContent(64, L["plans.referral.title"]);
            builder.CloseElement();
            builder.OpenElement(65, "p");
            builder.AddAttribute(66, "class", "muted");
            builder.AddAttribute(67, "style", "margin:0 0 10px");
            builder.AddContent(68, L["plans.referral.desc"]);
            builder.CloseElement();
            builder.OpenElement(69, "div");
            builder.AddAttribute(70, "style", "display:flex;gap:8px;align-items:center;flex-wrap:wrap");
            builder.OpenElement(71, "input");
            builder.AddAttribute(72, "class", "input");
            builder.AddAttribute(73, "style", "max-width:220px");
            builder.AddAttribute(74, "placeholder", L["plans.referral.placeholder"]);
            builder.AddAttribute(75, "disabled", referralBusy);
            builder.AddAttribute(76, "value", BindConverter.FormatValue(referralCode));
            builder.AddAttribute(77, "oninput", EventCallback.Factory.CreateBinder(this, (string? value) => referralCode = value ?? "", referralCode));
            // Marks value as the attribute the oninput binder updates, as @bind would, so the
            // field's DOM value keeps following referralCode.
            builder.SetUpdatesAttributeName("value");
            builder.CloseElement();
            builder.OpenElement(78, "button");
            builder.AddAttribute(79, "class", "btn");
            builder.AddAttribute(80, "disabled", referralBusy || string.IsNullOrWhiteSpace(referralCode));
            builder.AddAttribute(81, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, ApplyReferralCode));
            builder.AddContent(82, L["plans.referral.apply"]);
            builder.CloseElement();
            builder.CloseElement();
            Note(builder, "muted", "margin:8px 0 0", referralMessage);
            builder.CloseElement();
        }

        builder.OpenElement(83, "h2");
        builder.AddAttribute(84, "style", "margin:18px 0 4px");
        builder.AddContent(85, L["plans.app.title"]);
        builder.CloseElement();
        builder.OpenElement(86, "p");
        builder.AddAttribute(87, "class", "muted");
        builder.AddAttribute(88, "style", "max-width:720px;margin:0 0 12px");
        builder.AddContent(89, L["plans.app.desc"]);
        builder.CloseElement();
        // PlanRow returns a RenderFragment, so AddContent opens a region. The card's sequence
        // numbers restart inside it without clashing with this method's own numbers.
        builder.AddContent(90, PlanRow(snapshot.Purchasable(SubscriptionLine.App), baseline: true));

        builder.OpenElement(91, "h2");
        builder.AddAttribute(92, "style", "margin:24px 0 4px");
        builder.AddContent(93, L["plans.ai.title"]);
        builder.CloseElement();
        builder.OpenElement(94, "p");
        builder.AddAttribute(95, "class", "muted");
        builder.AddAttribute(96, "style", "max-width:720px;margin:0 0 12px");
        builder.AddContent(97, L["plans.ai.desc"]);
        builder.CloseElement();
        builder.AddContent(98, PlanRow(snapshot.Purchasable(SubscriptionLine.Ai)));

        builder.AddMarkupContent(99, "<hr class=\"plan-split\">");
        builder.OpenElement(100, "div");
        builder.AddAttribute(101, "class", "section-head");
        builder.AddAttribute(102, "id", "pacchetti");
        builder.OpenElement(103, "h2");
        builder.AddContent(104, L["plans.packs.title"]);
        builder.CloseElement();
        // When the packs are gated, a short label next to the title explains why, chosen by
        // PacksGateKey.
        if (!PackButtonLive)
        {
            builder.OpenElement(105, "span");
            builder.AddAttribute(106, "class", "packs-gate");
            builder.AddContent(107, L[PacksGateKey]);
            builder.CloseElement();
        }
        builder.CloseElement();

        builder.OpenElement(108, "p");
        builder.AddAttribute(109, "class", "muted");
        builder.AddAttribute(110, "style", "max-width:720px;margin:0 0 12px");
        builder.AddContent(111, L["plans.packs.desc"]);
        builder.CloseElement();

        // An empty pack list shows the none message instead of the grid and the no-expiry warning.
        if (packs.Count == 0)
        {
            builder.OpenElement(112, "p");
            builder.AddAttribute(113, "class", "muted");
            builder.AddContent(114, L["plans.packs.none"]);
            builder.CloseElement();
        }
        else
        {
            builder.OpenElement(115, "p");
            builder.AddAttribute(116, "class", "muted");
            builder.AddAttribute(117, "style", "max-width:720px;margin:0 0 12px");
            builder.AddContent(118, L["plans.packs.no_expiry_warning"]);
            builder.CloseElement();
            builder.OpenElement(119, "div");
            builder.AddAttribute(120, "class", "plan-grid plan-grid-packs");
            foreach (var pack in packs)
            {
                RenderPack(builder, pack);
            }
            builder.CloseElement();
        }

        // Shown only when the withdrawal list gave a positive count. Refusals and failures count
        // as zero, so the card stays hidden.
        if (withdrawablePurchases > 0)
        {
            builder.OpenElement(121, "div");
            builder.AddAttribute(122, "class", "card");
            builder.AddAttribute(123, "style", "max-width:680px;margin-top:18px");
            builder.OpenElement(124, "p");
            builder.AddAttribute(125, "style", "margin:0 0 10px");
            builder.AddContent(126, L["plans.withdrawal.notice"]);
            builder.CloseElement();
            builder.OpenElement(127, "button");
            builder.AddAttribute(128, "class", "btn");
            builder.AddAttribute(129, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, GoWithdrawal));
            builder.AddContent(130, L["plans.withdrawal.go"]);
            builder.CloseElement();
            builder.CloseElement();
        }
    }

    /// <summary>
    /// Picks one of three sentences. Without a tier it gives only the date. With a tier but no
    /// renewal total it adds the plan name. With both, it uses the free or paid wording with the
    /// total and the base plan name.
    /// </summary>
    private string PendingChangeText(PendingPlanChange pending)
    {
        if (pending.Tier is not { } tierCode)
        {
            return string.Format(L["plans.manage.pending_unnamed"], When(pending.EffectiveAtUtc));
        }

        if (pending.RenewalTotalCents is not { } total)
        {
            return string.Format(L["plans.manage.pending_nototal"], When(pending.EffectiveAtUtc), PlanName(tierCode));
        }

        return string.Format(L[IsFreePlan(tierCode) ? "plans.manage.pending_free" : "plans.manage.pending"],
            When(pending.EffectiveAtUtc), PlanName(tierCode), Euro(total), BaseName);
    }

    /// <summary>
    /// The buy button is disabled while any purchase is busy or while packs are gated. When gated,
    /// its tooltip shows the paid-AI message; a null title leaves the attribute out.
    /// </summary>
    private void RenderPack(RenderTreeBuilder builder, CreditPack pack)
    {
        builder.OpenElement(0, "div");
        builder.AddAttribute(1, "class", "plan-card");
        builder.OpenElement(2, "div");
        builder.AddAttribute(3, "class", "plan-body");
        builder.OpenElement(4, "div");
        builder.AddAttribute(5, "class", "plan-name");
        builder.AddContent(6, pack.NameIn(L.Current).ToUpperInvariant());
        builder.CloseElement();
        builder.OpenElement(7, "div");
        builder.AddAttribute(8, "class", "plan-price");
        builder.AddContent(9, Euro(pack.PriceCents));
        builder.CloseElement();
        builder.OpenElement(10, "div");
        builder.AddAttribute(11, "class", "plan-credits");
        builder.AddContent(12, string.Format(L["plans.credits"], pack.Credits));
        builder.CloseElement();
        // The analysis line appears only when QuotaText can compute a positive count.
        if (QuotaText(pack.Credits) is { } quota)
        {
            builder.OpenElement(13, "div");
            builder.AddAttribute(14, "class", "plan-quota");
            builder.AddContent(15, quota);
            builder.CloseElement();
        }
        builder.OpenElement(16, "div");
        builder.AddAttribute(17, "class", "plan-foot");
        builder.OpenElement(18, "span");
        builder.AddAttribute(19, "class", "plan-pill");
        builder.AddContent(20, L["plans.packs.oneoff"]);
        builder.CloseElement();
        builder.OpenElement(21, "button");
        builder.AddAttribute(22, "class", "btn primary plan-btn" + BusyClass(pack.Code));
        builder.AddAttribute(23, "disabled", busy || !PackButtonLive);
        builder.AddAttribute(24, "title", PackButtonLive ? null : L["plans.packs.requires_paid_ai"]);
        builder.AddAttribute(25, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => BuyPack(pack)));
        builder.AddContent(26, L["plans.packs.buy"]);
        builder.CloseElement();
        builder.CloseElement();
        builder.CloseElement();
        builder.CloseElement();
    }

    /// <summary>
    /// Rendered only while pendingTrial is set. Cancel drops the purchase, and confirm continues it
    /// through StartNow.
    /// </summary>
    private void RenderTrialConfirm(RenderTreeBuilder builder)
    {
        if (pendingTrial is not { } trial)
        {
            return;
        }

        // An app-plus-AI purchase is one whose AI code is non-empty. It gets its own title, body
        // and button text naming the AI plan.
        var withAi = trial.AiCode is { Length: > 0 };
        builder.OpenElement(0, "div");
        builder.AddAttribute(1, "class", "modal-backdrop");
        builder.OpenElement(2, "div");
        builder.AddAttribute(3, "class", "modal-card");
        builder.OpenElement(4, "h3");
        builder.AddAttribute(5, "class", "modal-title");
        builder.AddContent(6, L[withAi ? "plans.trial_confirm.title_ai" : "plans.trial_confirm.title_base"]);
        builder.CloseElement();
        builder.OpenElement(7, "p");
        builder.AddAttribute(8, "class", "modal-body");
        if (withAi)
        {
            builder.AddContent(9, string.Format(L["plans.trial_confirm.with_ai"], PlanName(trial.AiCode!)));
        }
        else if (pendingTrialLeft is { } left && left > 0)
        {
            // A remaining count of zero or less falls through to the sentence without a number
            // rather than announcing zero.
            builder.AddContent(10, string.Format(L["plans.trial_confirm.base"], left));
        }
        else
        {
            builder.AddContent(11, L["plans.trial_confirm.base_nocount"]);
        }
        builder.CloseElement();
        builder.OpenElement(12, "div");
        builder.AddAttribute(13, "class", "modal-actions");
        builder.OpenElement(14, "button");
        builder.AddAttribute(15, "class", "btn");
        builder.AddAttribute(16, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, CancelTrialBuy));
        builder.AddContent(17, L["plans.trial_confirm.cancel"]);
        builder.CloseElement();
        builder.OpenElement(18, "button");
        builder.AddAttribute(19, "class", "btn primary");
        builder.AddAttribute(20, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, ConfirmTrialBuy));
        builder.AddContent(21, withAi ? L["plans.trial_confirm.confirm_ai"] : L["plans.trial_confirm.confirm"]);
        builder.CloseElement();
        builder.CloseElement();
        builder.CloseElement();
        builder.CloseElement();
    }

    /// <summary>
    /// Both buttons lock while the scheduled change is being sent. The title uses the removal
    /// wording when the target plan has a zero monthly price.
    /// </summary>
    private void RenderScheduledConfirm(RenderTreeBuilder builder)
    {
        if (pendingScheduled is not { } scheduled)
        {
            return;
        }

        var quote = scheduled.Quote;
        builder.OpenElement(0, "div");
        builder.AddAttribute(1, "class", "modal-backdrop");
        builder.OpenElement(2, "div");
        builder.AddAttribute(3, "class", "modal-card");
        builder.OpenElement(4, "h3");
        builder.AddAttribute(5, "class", "modal-title");
        builder.AddContent(6, scheduled.Removing
            ? string.Format(L["plans.scheduled_confirm.title_bronze"], When(quote.EffectiveAtUtc))
            : string.Format(L["plans.scheduled_confirm.title"], scheduled.Tier.NameIn(L.Current), When(quote.EffectiveAtUtc)));
        builder.CloseElement();
        builder.OpenElement(7, "p");
        builder.AddAttribute(8, "class", "modal-body");
        builder.AddContent(9, ScheduledConfirmText(scheduled.Tier, quote, scheduled.Removing));
        builder.AddMarkupContent(10, "<br>");
        builder.AddContent(11, L["plans.scheduled_confirm.note"]);
        builder.CloseElement();
        builder.OpenElement(12, "div");
        builder.AddAttribute(13, "class", "modal-actions");
        builder.OpenElement(14, "button");
        builder.AddAttribute(15, "class", "btn");
        builder.AddAttribute(16, "disabled", schedulingBusy);
        builder.AddAttribute(17, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, CancelScheduled));
        builder.AddContent(18, L["plans.scheduled_confirm.cancel"]);
        builder.CloseElement();
        builder.OpenElement(19, "button");
        builder.AddAttribute(20, "class", "btn primary" + (schedulingBusy ? " is-busy" : ""));
        builder.AddAttribute(21, "disabled", schedulingBusy);
        builder.AddAttribute(22, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, ConfirmScheduled));
        builder.AddContent(23, L["plans.scheduled_confirm.confirm"]);
        builder.CloseElement();
        builder.CloseElement();
        builder.CloseElement();
        builder.CloseElement();
    }

    /// <summary>
    /// Names the AI plan kept until the effective date, or an empty string when there is none.
    /// Without a renewal total it uses the shorter body; otherwise the removal or normal body adds
    /// the total, the target plan and the base plan name.
    /// </summary>
    private string ScheduledConfirmText(SubscriptionPlan tier, ChangePlanPreviewResult.Ok quote, bool removing)
    {
        var keeping = snapshot.AiPlan?.NameIn(L.Current) ?? "";
        if (quote.RenewalTotalCents is not { } total)
        {
            return string.Format(L["plans.scheduled_confirm.body_nototal"], When(quote.EffectiveAtUtc), keeping);
        }

        return string.Format(L[removing ? "plans.scheduled_confirm.body_bronze" : "plans.scheduled_confirm.body"],
            When(quote.EffectiveAtUtc), keeping, Euro(total), tier.NameIn(L.Current), BaseName);
    }

    /// <summary>
    /// Prefills the country from the saved profile, falling back to the region default.
    /// ContinuesPurchase tells the modal whether saving will resume a purchase or a plan change.
    /// </summary>
    private void RenderProfile(RenderTreeBuilder builder)
    {
        builder.OpenComponent<BillingProfileModal>(0);
        builder.AddComponentParameter(1, "InitialCountry", summary?.Profile?.Country ?? country);
        builder.AddComponentParameter(2, "InitialFirstName", summary?.Profile?.FirstName);
        builder.AddComponentParameter(3, "InitialLastName", summary?.Profile?.LastName);
        builder.AddComponentParameter(4, "ContinuesPurchase", profilePurchase.HasValue || profileChange is not null);
        builder.AddComponentParameter(5, "OnSaved", EventCallback.Factory.Create<BillingProfile>(this, ProfileSaved));
        builder.AddComponentParameter(6, "OnCancel", EventCallback.Factory.Create(this, CloseProfile));
        builder.CloseComponent();
    }

    /// <summary>
    /// A past-due subscription gets the cancel-now title, body and button, because cancelling then
    /// ends it at once. Otherwise the body gives the period end, the note about packs and any
    /// scheduled change that cancelling affects.
    /// </summary>
    private void RenderCancelConfirm(RenderTreeBuilder builder)
    {
        if (!pendingCancel)
        {
            return;
        }

        builder.OpenElement(0, "div");
        builder.AddAttribute(1, "class", "modal-backdrop");
        builder.OpenElement(2, "div");
        builder.AddAttribute(3, "class", "modal-card");
        builder.OpenElement(4, "h3");
        builder.AddAttribute(5, "class", "modal-title");
        builder.AddContent(6, L[AppPastDue ? "plans.cancel_confirm.now_title" : "plans.cancel_confirm.title"]);
        builder.CloseElement();
        builder.OpenElement(7, "p");
        builder.AddAttribute(8, "class", "modal-body");
        if (AppPastDue)
        {
            builder.AddContent(9, L["plans.cancel_confirm.now_body"]);
        }
        else
        {
            builder.AddContent(10, string.Format(L["plans.cancel_confirm.body"], When(summary?.PeriodEndUtc)));
            builder.AddMarkupContent(11, "<br>");
            builder.AddContent(12, L["plans.cancel_confirm.packs"]);
            // Mentions a scheduled change by plan name when it has a tier, and by date alone when
            // it does not.
            if (summary?.PendingChange is { } pending)
            {
                builder.AddMarkupContent(13, "<br>");
                builder.AddContent(14, pending.Tier is { } tierCode
                    ? string.Format(L["plans.cancel_confirm.pending"], PlanName(tierCode), When(pending.EffectiveAtUtc))
                    : string.Format(L["plans.cancel_confirm.pending_unnamed"], When(pending.EffectiveAtUtc)));
            }
        }
        builder.CloseElement();
        Note(builder, "muted", "margin:0 0 14px", cancelError);
        builder.OpenElement(15, "div");
        builder.AddAttribute(16, "class", "modal-actions");
        builder.OpenElement(17, "button");
        builder.AddAttribute(18, "class", "btn primary");
        builder.AddAttribute(19, "disabled", cancelBusy);
        builder.AddAttribute(20, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, CloseCancel));
        builder.AddContent(21, L["plans.cancel_confirm.keep"]);
        builder.CloseElement();
        builder.OpenElement(22, "button");
        builder.AddAttribute(23, "class", "btn-danger" + (cancelBusy ? " is-busy" : ""));
        builder.AddAttribute(24, "disabled", cancelBusy);
        builder.AddAttribute(25, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, ConfirmCancel));
        builder.AddContent(26, L[AppPastDue ? "plans.cancel_confirm.confirm_now" : "plans.cancel_confirm.confirm"]);
        builder.CloseElement();
        builder.CloseElement();
        builder.CloseElement();
        builder.CloseElement();
    }

    /// <summary>
    /// Shows the amount charged now, the recurring total from the next renewal, the credits granted
    /// or the unlimited note, the server's consent text behind a checkbox, and the time the quote
    /// stops being valid.
    /// </summary>
    private void RenderChangeConfirm(RenderTreeBuilder builder)
    {
        if (pendingChange is not { } change)
        {
            return;
        }

        var quote = change.Quote;
        // A missing amount due prints as €0.00. The same string is reused in the pay button label.
        var dueNow = Euro((int)quote.AmountDueCents.GetValueOrDefault());
        builder.OpenElement(0, "div");
        builder.AddAttribute(1, "class", "modal-backdrop");
        builder.OpenElement(2, "div");
        builder.AddAttribute(3, "class", "modal-card");
        builder.OpenElement(4, "h3");
        builder.AddAttribute(5, "class", "modal-title");
        builder.AddContent(6, string.Format(L[change.AddingAi ? "plans.confirm_change.title_add" : "plans.confirm_change.title_upgrade"],
            change.Tier.NameIn(L.Current)));
        builder.CloseElement();
        builder.OpenElement(7, "p");
        builder.AddAttribute(8, "class", "modal-body");
        builder.AddContent(9, string.Format(L["plans.confirm_change.charge_now"], dueNow, When(RenewalUtc)));
        builder.AddMarkupContent(10, "<br>");
        // The yearly or monthly wording comes from the quote's period, not from the selected tab.
        builder.AddContent(11, string.Format(L[quote.Period == "annual" ? "plans.confirm_change.recurring_year" : "plans.confirm_change.recurring_month"],
            When(RenewalUtc), Euro(RecurringTotal(quote))));
        builder.AddMarkupContent(12, "<br>");
        builder.AddContent(13, quote.CreditsNow is { } creditsNow
            ? string.Format(L["plans.confirm_change.credits"], creditsNow)
            : L["plans.confirm_change.unlimited"]);
        // The unlimited note is split around its link, so the terms link can be a real anchor
        // between the two text parts.
        if (quote.CreditsNow is null)
        {
            var (before, after) = LegalTexts.SplitAroundLink(L["plans.unlimited.note"]);
            builder.AddMarkupContent(14, "<br>");
            builder.OpenElement(15, "span");
            builder.AddAttribute(16, "class", "muted");
            builder.AddContent(17, before);
            builder.OpenElement(18, "a");
            builder.AddAttribute(19, "href", LegalTexts.UnlimitedTermsUrl(L.Current));
            builder.AddContent(20, L["plans.unlimited.note_link"]);
            builder.CloseElement();
            builder.AddContent(21, after);
            builder.CloseElement();
        }
        builder.CloseElement();

        builder.OpenElement(22, "label");
        builder.AddAttribute(23, "class", "modal-body");
        builder.AddAttribute(24, "style", "display:flex;gap:10px;align-items:flex-start;cursor:pointer");
        builder.OpenElement(25, "input");
        builder.AddAttribute(26, "type", "checkbox");
        builder.AddAttribute(27, "disabled", confirming);
        builder.AddAttribute(28, "style", "margin-top:3px");
        builder.AddAttribute(29, "checked", BindConverter.FormatValue(consentGiven));
        builder.AddAttribute(30, "onchange", EventCallback.Factory.CreateBinder(this, (bool value) => consentGiven = value, consentGiven));
        // Marks checked as the bound attribute, so the onchange binder that writes consentGiven
        // keeps the checkbox in step.
        builder.SetUpdatesAttributeName("checked");
        builder.CloseElement();
        builder.OpenElement(31, "span");
        // The consent wording is the quote's own text rather than a localized key.
        builder.AddContent(32, quote.ConsentText);
        builder.CloseElement();
        builder.CloseElement();

        builder.OpenElement(33, "p");
        builder.AddAttribute(34, "class", "muted");
        builder.AddAttribute(35, "style", "margin:0 0 14px;font-size:12px");
        // Shows the quote's expiry as a short local time, or "-" when it is missing.
        builder.AddContent(36, string.Format(L["plans.confirm_change.valid_until"], ValidUntil(quote.ExpiresAtUtc)));
        builder.CloseElement();
        Note(builder, "muted", "margin:0 0 14px", confirmError);

        builder.OpenElement(37, "div");
        builder.AddAttribute(38, "class", "modal-actions");
        builder.OpenElement(39, "button");
        builder.AddAttribute(40, "class", "btn");
        builder.AddAttribute(41, "disabled", confirming);
        builder.AddAttribute(42, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, CancelChange));
        builder.AddContent(43, L["plans.confirm_change.cancel"]);
        builder.CloseElement();
        builder.OpenElement(44, "button");
        builder.AddAttribute(45, "class", "btn primary" + (confirming ? " is-busy" : ""));
        // Pay stays disabled until consent is ticked and while confirmation runs.
        builder.AddAttribute(46, "disabled", confirming || !consentGiven);
        builder.AddAttribute(47, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, ConfirmChange));
        builder.AddContent(48, string.Format(L["plans.confirm_change.pay"], dueNow));
        builder.CloseElement();
        builder.CloseElement();
        builder.CloseElement();
        builder.CloseElement();
    }

    /// <summary>
    /// ShowRefresh follows Waiting, so only wait popups offer the manual refresh, which runs
    /// RefreshAfterCheckout.
    /// </summary>
    private void RenderOutcome(RenderTreeBuilder builder)
    {
        if (outcome is not { } popup)
        {
            return;
        }

        builder.OpenComponent<PaymentOutcomeModal>(0);
        builder.AddComponentParameter(1, "Title", popup.Title);
        builder.AddComponentParameter(2, "Body", popup.Body);
        builder.AddComponentParameter(3, "ShowRefresh", popup.Waiting);
        builder.AddComponentParameter(4, "Refreshing", refreshing);
        builder.AddComponentParameter(5, "Celebrate", popup.Celebrate);
        builder.AddComponentParameter(6, "Tier", popup.Tier);
        builder.AddComponentParameter(7, "Credits", popup.Credits);
        builder.AddComponentParameter(8, "Brand", popup.Brand);
        builder.AddComponentParameter(9, "OnRefresh", EventCallback.Factory.Create(this, RefreshAfterCheckout));
        builder.AddComponentParameter(10, "OnClose", EventCallback.Factory.Create(this, CloseOutcome));
        builder.CloseComponent();
    }

    /// <summary>The refusal key shown beside the credit packs when they cannot be bought.</summary>
    private string PacksGateKey => topUp switch
    {
        TopUpEligibility.Trial => "plans.packs.gate.trial",
        TopUpEligibility.Canceled => "plans.packs.gate.canceled",
        TopUpEligibility.PastDue => "plans.packs.gate.past_due",
        _ => "plans.packs.requires_paid_ai",
    };

    protected override async Task OnInitializedAsync()
    {
        // Al ritorno dal browser di Stripe la pagina rilegge lo stato da sola.
        Activation.Activated += OnAppActivated;
        // Take gets the signed-in user id, which may be null, and the current time. A non-null
        // result is a wait to resume, and Load is then called with force set.
        var waiting = Waits.Take(Auth.Current?.UserId, DateTime.UtcNow);
        await Load(force: waiting is not null);

        // Il ritorno dal browser dura un istante: lo stato in memoria si perde nel mezzo.
        // Se c'era un'attesa aperta si riprende qui, dalla copia salvata.
        if (waiting is not null)
        {
            await ResumeWait(waiting);
        }
    }

    /// <summary>
    /// Bound to the retry button. It differs from the initial load only in always passing force.
    /// </summary>
    private async Task Reload()
    {
        await Load(force: true);
    }

    /// <summary>
    /// Adds the spinner class only to the card whose code matches busyKey.
    /// </summary>
    private string BusyClass(string code) => busyKey == code ? " is-busy" : "";

    private void CloseOutcome() => outcome = null;

    /// <summary>
    /// Always celebrates. The accent picks the tier colours through TierIdentity, credits marks a
    /// pack purchase and brand a subscription purchase, as StartNow sets them.
    /// </summary>
    private OutcomePopup SuccessPopup(string body, string? accent = null, bool credits = false, bool brand = false)
        => new(L["plans.outcome.success.title"], body, Celebrate: true, Tier: TierIdentity.Of(accent), Credits: credits, Brand: brand);

    private string? PlanAccent(string code, string? aiCode)
    {
        // Il colore della scheda di cio' che si e' acquistato: con l'IA a parte e' l'IA.
        var bought = aiCode ?? code;
        // A case-insensitive lookup in the snapshot. An unknown code gives a null accent and an
        // uncoloured popup.
        return snapshot.Plans.FirstOrDefault(p => string.Equals(p.Code, bought, StringComparison.OrdinalIgnoreCase))?.Accent;
    }

    /// <summary>
    /// The topup_unlimited refusal gets the unlimited-plan explanation. Every other code goes
    /// through RefusalText under the refused title.
    /// </summary>
    private OutcomePopup RefusedPopup(string code) => code switch
    {
        "topup_unlimited" => UnlimitedPacksPopup(),
        _ => new(L["plans.outcome.refused.title"], RefusalText(code)),
    };

    /// <summary>
    /// Names the current AI plan, or an empty string when the snapshot has none.
    /// </summary>
    private OutcomePopup UnlimitedPacksPopup()
        => new(L["plans.packs.unlimited.title"], string.Format(L["plans.packs.unlimited.body"], snapshot.AiPlan?.NameIn(L.Current) ?? ""));

    private OutcomePopup UnreachablePopup()
        => new(L["plans.outcome.network.title"], L["plans.outcome.network.body"]);

    /// <summary>
    /// Repeats the button's own guards, so a late click after the field is cleared or while a
    /// request runs does nothing. The code is trimmed before it is sent, and any non-Ok result
    /// shows the generic failure message.
    /// </summary>
    private async Task ApplyReferralCode()
    {
        if (referralBusy || string.IsNullOrWhiteSpace(referralCode))
        {
            return;
        }

        referralBusy = true;
        referralMessage = null;
        try
        {
            var typed = referralCode.Trim();
            if (await Billing.ResolveReferralCodeAsync(typed) is ReferralCodeResult.Ok resolved)
            {
                switch (resolved.Outcome)
                {
                    case "resolved":
                        // Prefers the server's code and otherwise upper-cases the trimmed input;
                        // for example, " abc12 " becomes "ABC12".
                        referralMessage = L.Format("plans.referral.resolved", resolved.Code ?? typed.ToUpperInvariant());
                        // Only a resolved code clears the field and reloads. Once the reloaded
                        // snapshot carries a pending discount, the referral box stops rendering.
                        referralCode = "";
                        await Load(force: true);
                        break;
                    case "already_resolved":
                        referralMessage = L.Format("plans.referral.already_resolved", resolved.Code ?? "?");
                        break;
                    case "already_purchased":
                        referralMessage = L["plans.referral.already_purchased"];
                        break;
                    default:
                        referralMessage = L["plans.referral.unknown_code"];
                        break;
                }
            }
            else
            {
                referralMessage = L["plans.referral.failed"];
            }
        }
        finally
        {
            referralBusy = false;
        }
    }

    /// <summary>
    /// Uses the machine's current region when SalesArea contains it, and falls back to IT
    /// otherwise. The catch also falls back to IT when the region lookup throws ArgumentException.
    /// </summary>
    private static string DefaultCountry()
    {
        try
        {
            var region = System.Globalization.RegionInfo.CurrentRegion.TwoLetterISORegionName.ToUpperInvariant();
            return SalesArea.Contains(region) ? region : "IT";
        }
        catch (ArgumentException)
        {
            return "IT";
        }
    }

    /// <summary>
    /// Counts only an AI subscription that exists now on a plan whose monthly price is above zero.
    /// With a free AI plan, ChangeTo treats the next paid AI plan as an addition.
    /// </summary>
    private bool HasPaidAi => snapshot.Known
        && SubscriptionPresence.Exists(snapshot.State?.Ai, DateTime.UtcNow)
        && (snapshot.AiPlan?.PriceMonthCents ?? 0) > 0;

    /// <summary>
    /// Checks presence only and does not look at the subscription status. It decides whether AI
    /// cards offer add, change or remove instead of buying together with the app.
    /// </summary>
    private bool IsAppPaid => snapshot.Known
        && SubscriptionPresence.Exists(snapshot.State?.App, DateTime.UtcNow);

    /// <summary>
    /// A canceled status on a subscription that still exists means renewal is off while the paid
    /// period runs on. This shows the reactivate card and hides the manage card.
    /// </summary>
    private bool AppCanceling => snapshot.Known
        && snapshot.State?.App.Status == SubscriptionStatus.Canceled
        && SubscriptionPresence.Exists(snapshot.State?.App, DateTime.UtcNow);

    /// <summary>
    /// A current AI plan always counts as paid. A current app plan does not while the app status is
    /// Trial, so during a trial the current app card still offers its buy button instead of the
    /// disabled active one.
    /// </summary>
    private bool IsPaidCurrent(SubscriptionPlan p)
        => IsCurrent(p) && (p.Line == SubscriptionLine.Ai || snapshot.State?.App.Status != SubscriptionStatus.Trial);

    /// <summary>
    /// Drives the past-due notice, the unpaid text and the cancel-now wording of the manage and
    /// cancel cards.
    /// </summary>
    private bool AppPastDue => snapshot.Known
        && snapshot.State?.App.Status == SubscriptionStatus.PastDue;

    /// <summary>
    /// Opens the card update page outside the app. ExpectChange and externalOpened make the next
    /// app activation run CheckAfterExternal, which resyncs and clears the notice once the
    /// subscription is paid.
    /// </summary>
    private async Task StartCardUpdate()
    {
        if (cardBusy)
        {
            return;
        }

        cardBusy = true;
        cardMessage = null;
        try
        {
            switch (await Billing.StartCardUpdateAsync())
            {
                case CheckoutResult.Ok opened:
                    // TryOpen returns false for an address that is not https, as the log line
                    // states, and the refusal message then shows instead.
                    if (ExternalLink.TryOpen(Nav, opened.Url))
                    {
                        Log.Info("Piani: pagina di Stripe per la carta aperta nel browser [mora]");
                        cardMessage = L["plans.past_due.card_opened"];
                        Entitlements.ExpectChange();
                        externalOpened = true;
                    }
                    else
                    {
                        Log.Warn("Piani: pagina della carta non aperta, indirizzo non https");
                        cardMessage = string.Format(L["plans.refused.generic"], "unsafe_url");
                    }
                    break;
                case CheckoutResult.Refused refused:
                    Log.Warn($"Piani: cambio carta rifiutato [{refused.Code}]");
                    cardMessage = RefusalText(refused.Code);
                    break;
                case CheckoutResult.Failure unreachable:
                    Log.Warn($"Piani: cambio carta non aperto, server non raggiungibile [{unreachable.Code}]");
                    cardMessage = L["plans.error.network"];
                    break;
            }
        }
        finally
        {
            cardBusy = false;
        }
    }

    /// <summary>
    /// Logs and turns refusal, failure and any unmatched result into null. Callers treat null as
    /// having no subscription and no profile.
    /// </summary>
    private async Task<BillingSummary?> LoadSummary()
    {
        switch (await Billing.GetSummaryAsync())
        {
            case BillingSummaryResult.Ok read:
                return read.Summary;
            case BillingSummaryResult.Refused refused:
                Log.Warn($"Piani: stato di fatturazione rifiutato [{refused.Code}]");
                return null;
            case BillingSummaryResult.Failure unreachable:
                Log.Warn($"Piani: stato di fatturazione non letto [{unreachable.Code}]");
                return null;
            default:
                return null;
        }
    }

    /// <summary>
    /// Clears any earlier error and popup so the modal opens clean.
    /// </summary>
    private void OpenCancel()
    {
        cancelError = null;
        outcome = null;
        pendingCancel = true;
    }

    /// <summary>
    /// Does nothing while the cancel request runs, so the modal cannot close under a pending
    /// answer.
    /// </summary>
    private void CloseCancel()
    {
        if (cancelBusy)
        {
            return;
        }

        pendingCancel = false;
        cancelError = null;
    }

    /// <summary>
    /// Sends the cancellation. On success it closes the modal, reloads and shows a popup. A refusal
    /// or network failure keeps the modal open and shows the error inside it.
    /// </summary>
    private async Task ConfirmCancel()
    {
        if (!pendingCancel || cancelBusy)
        {
            return;
        }

        cancelBusy = true;
        cancelError = null;
        try
        {
            switch (await Billing.CancelSubscriptionAsync())
            {
                case CancelSubscriptionResult.Ok cancelled:
                {
                    pendingCancel = false;
                    // Mode "immediate" gets the cancelled-now popup. Any other mode is treated as
                    // renewal stopping at EndsAtUtc.
                    var immediate = cancelled.Mode == "immediate";
                    Log.Info(immediate
                        ? "Piani: abbonamento chiuso subito (era in mora)"
                        : $"Piani: rinnovo disdetto, attivo fino al {When(cancelled.EndsAtUtc)}");
                    Entitlements.ExpectChange();
                    await Load(force: true);
                    outcome = immediate
                        ? new OutcomePopup(L["plans.cancel.done_now.title"], L["plans.cancel.done_now.body"])
                        : new OutcomePopup(L["plans.cancel.done.title"],
                            string.Format(L["plans.cancel.done.body"], When(cancelled.EndsAtUtc)));
                    break;
                }
                case CancelSubscriptionResult.Refused refused:
                    Log.Warn($"Piani: disdetta rifiutata [{refused.Code}]");
                    cancelError = RefusalText(refused.Code);
                    break;
                case CancelSubscriptionResult.Failure unreachable:
                    Log.Warn($"Piani: disdetta non inviata, server non raggiungibile [{unreachable.Code}]");
                    cancelError = L["plans.error.network"];
                    break;
            }
        }
        finally
        {
            cancelBusy = false;
        }
    }

    /// <summary>
    /// Turns renewal back on and reloads, so the canceling card disappears. Refusals and failures
    /// show their message under the reactivate button.
    /// </summary>
    private async Task Reactivate()
    {
        if (reactivateBusy)
        {
            return;
        }

        reactivateBusy = true;
        reactivateMessage = null;
        outcome = null;
        try
        {
            switch (await Billing.ReactivateSubscriptionAsync())
            {
                case ReactivateSubscriptionResult.Ok renewed:
                    Log.Ok($"Piani: rinnovo riattivato, prossimo rinnovo il {When(renewed.RenewsAtUtc)}");
                    Entitlements.ExpectChange();
                    await Load(force: true);
                    outcome = new OutcomePopup(L["plans.reactivate.done.title"],
                        string.Format(L["plans.reactivate.done.body"], When(renewed.RenewsAtUtc)));
                    break;
                // Placed before the general Refused case, which would otherwise catch this code.
                // The return still runs the finally block that clears reactivateBusy.
                case ReactivateSubscriptionResult.Refused { Code: "not_canceling" }:
                    // Gia' acceso: si rilegge e il pulsante sparisce senza dire una bugia.
                    Log.Info("Piani: riattivazione non necessaria, il rinnovo era gia' acceso");
                    Entitlements.ExpectChange();
                    await Load(force: true);
                    return;
                case ReactivateSubscriptionResult.Refused refused:
                    Log.Warn($"Piani: riattivazione rifiutata [{refused.Code}]");
                    reactivateMessage = RefusalText(refused.Code);
                    break;
                case ReactivateSubscriptionResult.Failure unreachable:
                    Log.Warn($"Piani: riattivazione non inviata, server non raggiungibile [{unreachable.Code}]");
                    reactivateMessage = L["plans.error.network"];
                    break;
            }
        }
        finally
        {
            reactivateBusy = false;
        }
    }

    /// <summary>
    /// Buys the plan for the selected tab's period; Start may pause it for the trial confirmation.
    /// </summary>
    private Task Buy(SubscriptionPlan p) => Start("subscription", p.Code, period);

    /// <summary>
    /// Unlimited keeps the button active so the player can be told why packs are not needed.
    /// </summary>
    private bool PackButtonLive => topUp is TopUpEligibility.Allowed or TopUpEligibility.Unlimited;

    /// <summary>
    /// With Unlimited eligibility the click shows the explanation popup instead of a checkout. With
    /// Allowed it starts a top-up with no period, which Start never stops for the trial
    /// confirmation.
    /// </summary>
    private Task BuyPack(CreditPack pack)
    {
        if (topUp == TopUpEligibility.Unlimited)
        {
            outcome = UnlimitedPacksPopup();
            return Task.CompletedTask;
        }

        return Start("topup", pack.Code, null);
    }

    /// <summary>
    /// Buys the first purchasable app plan together with the chosen AI plan. When the app row is
    /// empty, the literal code "app" is sent.
    /// </summary>
    private Task BuyWithApp(SubscriptionPlan ai)
        => Start("subscription", snapshot.Purchasable(SubscriptionLine.App).FirstOrDefault()?.Code ?? "app", period, ai.Code);

    /// <summary>Un abbonamento acquistato durante la prova chiede prima conferma; gli altri
    /// acquisti aprono subito il checkout.</summary>
    private async Task Start(string kind, string code, string? withPeriod, string? aiCode = null)
    {
        // Only subscriptions bought during an active trial stop here. The count is awaited before
        // pendingTrial is set, so the modal first renders with its number already known.
        if (kind == "subscription" && snapshot.State?.IsTrialActive(DateTime.UtcNow) == true)
        {
            outcome = null;
            // Il conteggio letto qui finisce dentro la frase di conferma com'e'.
            pendingTrialLeft = await Trial.RemainingAsync();
            // withPeriod is non-null here because each subscription caller passes the selected
            // period.
            pendingTrial = (kind, code, withPeriod!, aiCode);
            return;
        }

        await StartNow(kind, code, withPeriod, aiCode);
    }

    private void CancelTrialBuy()
    {
        pendingTrial = null;
        pendingTrialLeft = null;
    }

    private async Task ConfirmTrialBuy()
    {
        if (pendingTrial is not { } open)
        {
            return;
        }

        pendingTrial = null;
        pendingTrialLeft = null;
        // Passes the slots back as stored: Code carries the purchase kind and Tier the plan code.
        await StartNow(open.Code, open.Tier, open.Period, open.AiCode);
    }

    /// <summary>
    /// Falls back to the raw code when the plan is not in the snapshot, so messages still name
    /// something.
    /// </summary>
    private string PlanName(string code)
        => snapshot.Plans.FirstOrDefault(p => string.Equals(p.Code, code, StringComparison.OrdinalIgnoreCase))
            ?.NameIn(L.Current) ?? code;

    /// <summary>
    /// Checks the billing profile, marks the pressed card busy, reads the balance for packs, asks
    /// the server for a checkout and opens it outside the app. An opened checkout sets up the wait
    /// that WatchServer, OnAppActivated and Dispose then carry on.
    /// </summary>
    private async Task StartNow(string kind, string code, string? withPeriod, string? aiCode = null)
    {
        var profile = summary?.Profile;
        // A null summary, as after a failed summary read, also opens the profile form, with the
        // purchase kept for ProfileSaved.
        if (profile is null || !profile.Complete)
        {
            OpenProfile((kind, code, withPeriod!, aiCode));
            return;
        }

        busy = true;
        busyKey = aiCode ?? code;
        outcome = null;
        try
        {
            // Prima dell'acquisto il saldo: e' l'unico modo di vedere arrivare crediti che
            // non toccano subito il piano mensile.
            var pack = kind == "topup" ? packs.FirstOrDefault(p => p.Code == code) : null;
            // The balance is read, with forceRefresh set, only when the code matches a loaded
            // pack. PaymentArrived compares against this figure later.
            var creditsBefore = pack is null ? null : (await Credits.GetAsync(forceRefresh: true))?.Total;

            // Log label; for example, kind "subscription", code "x" and AI code "y" give
            // "subscription x+y".
            var what = aiCode is null ? $"{kind} {code}" : $"{kind} {code}+{aiCode}";
            switch (await Billing.StartCheckoutAsync(kind, code, withPeriod, country, aiCode))
            {
                case CheckoutResult.Ok opened:
                {
                    if (ExternalLink.TryOpen(Nav, opened.Url))
                    {
                        // Only subscriptions get a tier accent. A pack popup has no tier colour
                        // and shows credits instead.
                        var accent = pack is null ? PlanAccent(code, aiCode) : null;
                        Log.Info($"Piani: checkout {what} aperto nel browser");
                        outcome = new OutcomePopup(L["plans.outcome.browser.title"], L["plans.checkout.opened"], Waiting: true);
                        // A top-up whose code matched no loaded pack waits with no success popup.
                        // Every other checkout records what to congratulate, with Brand true only
                        // for subscriptions.
                        awaited = kind == "topup" && pack is null
                            ? null
                            : new AwaitedPayment(CheckoutSuccessText(code, aiCode, pack), $"checkout {what}", pack, creditsBefore, accent, pack is null);
                        checkoutStarted = true;
                        // Una finestra di tempo, non "fino al prossimo arrivo in primo piano":
                        // il click gia' arrivato al backend non va perso.
                        waitOpenUntil = DateTime.UtcNow + MelraNo.Cloud.Subscriptions.PaymentWaitStore.OpenFor;
                        WatchServer();
                    }
                    else
                    {
                        Log.Warn($"Piani: checkout {what} non aperto, indirizzo non https");
                        outcome = RefusedPopup("unsafe_url");
                    }
                    break;
                }
                // This guarded case must stay before the general Refused case. The purchase is
                // kept, so ProfileSaved can retry it.
                case CheckoutResult.Refused refused when BillingProfileCodes.AsksForProfile(refused.Code):
                    // Non e' un rifiuto: mancano i dati di fatturazione e si chiedono prima quelli.
                    Log.Info($"Piani: checkout {what} fermo, mancano dati per la fattura [{refused.Code}]: si chiedono");
                    OpenProfile((kind, code, withPeriod!, aiCode));
                    break;
                case CheckoutResult.Refused refused:
                    Log.Warn($"Piani: checkout {what} rifiutato [{refused.Code}]");
                    outcome = RefusedPopup(refused.Code);
                    break;
                case CheckoutResult.Failure unreachable:
                    Log.Warn($"Piani: checkout {what} non aperto, server non raggiungibile [{unreachable.Code}]");
                    outcome = UnreachablePopup();
                    break;
            }
        }
        finally
        {
            busy = false;
            busyKey = null;
        }
    }

    /// <summary>
    /// A pack comes first, then an app-plus-AI purchase, and then the plan's line decides between
    /// AI and app wording. A code missing from the snapshot gets the app wording.
    /// </summary>
    private string CheckoutSuccessText(string code, string? aiCode, CreditPack? pack)
    {
        if (pack is not null)
        {
            return string.Format(L["plans.outcome.success.pack"], pack.Credits);
        }

        if (aiCode is { Length: > 0 })
        {
            return string.Format(L["plans.outcome.success.app_ai"],
                PlanName(code), PlanName(aiCode));
        }

        var plan = snapshot.Plans.FirstOrDefault(p => string.Equals(p.Code, code, StringComparison.OrdinalIgnoreCase));
        return plan?.Line == SubscriptionLine.Ai
            ? string.Format(L["plans.outcome.success.ai"], PlanName(code))
            : string.Format(L["plans.outcome.success.app"], PlanName(code));
    }

    /// <summary>Chiede al backend il preventivo del cambio: un cambio programmato e uno con
    /// addebito immediato passano da una conferma, senza preventivo si cambia subito.</summary>
    private async Task ChangeTo(SubscriptionPlan p)
    {
        // Marks the pressed card busy for the preview and for any purchase or direct change
        // started from it.
        busy = true;
        busyKey = p.Code;
        outcome = null;

        // Il confronto si fa prima della chiamata: dopo il server avrebbe gia' deciso.
        var adding = !HasPaidAi;

        // Un piano a tariffa zero e' il ritorno al piano senza IA.
        var removing = p.PriceMonthCents == 0;

        try
        {
            switch (await Billing.PreviewChangePlanAsync(p.Code))
            {
                // Scheduled changes charge nothing now and only need the scheduled confirmation
                // modal.
                case ChangePlanPreviewResult.Ok quote when quote.Mode == "scheduled":
                    pendingScheduled = (p, quote, removing);
                    break;
                // An immediate change opens the consent modal only when a QuoteId came back.
                // Without one it falls to the default branch.
                case ChangePlanPreviewResult.Ok quote when quote.Mode == "immediate" && quote.QuoteId is not null:
                    pendingChange = (p, quote, adding);
                    // Consent resets for each new quote, so a tick from an earlier quote never
                    // carries over.
                    consentGiven = false;
                    confirmError = null;
                    break;
                // No subscription yet, so the change becomes a normal purchase. That purchase may
                // still stop at the trial confirmation or at the profile form.
                case ChangePlanPreviewResult.Refused { Code: "no_subscription" }:
                    await Start("subscription", p.Code, period);
                    break;
                case ChangePlanPreviewResult.Refused refused when BillingProfileCodes.AsksForProfile(refused.Code):
                    Log.Info($"Piani: cambio verso {p.Code} fermo, mancano dati per la fattura [{refused.Code}]: si chiedono");
                    OpenProfile(change: p);
                    break;
                case ChangePlanPreviewResult.Refused refused:
                    Log.Warn($"Piani: anteprima del cambio verso {p.Code} rifiutata [{refused.Code}]");
                    outcome = RefusedPopup(refused.Code);
                    break;
                case ChangePlanPreviewResult.Failure unreachable:
                    Log.Warn($"Piani: anteprima del cambio verso {p.Code} non riuscita, server non raggiungibile [{unreachable.Code}]");
                    outcome = UnreachablePopup();
                    break;
                default:
                    // Response senza quoteId su un cambio a pagamento: backend che non conosce
                    // ancora il preventivo a due fasi, quindi si tiene il fallback immediato.
                    await ExecuteChange(p, adding, removing);
                    break;
            }
        }
        finally
        {
            busy = false;
            busyKey = null;
        }
    }

    /// <summary>
    /// Applies the change without a quote and shows the result. Any Ok whose mode is not immediate
    /// is treated as scheduled for later.
    /// </summary>
    private async Task ExecuteChange(SubscriptionPlan p, bool adding, bool removing)
    {
        try
        {
            switch (await Billing.ChangePlanAsync(p.Code))
            {
                case ChangePlanResult.Ok changed when changed.Mode == "immediate":
                    // Backend che non conosce ancora il preventivo: il cambio e' gia' applicato.
                    Log.Ok($"Piani: cambio verso {p.Code} applicato subito (backend anteriore al preventivo)");
                    // The success popup is shown now, so awaited is cleared. WatchServer still
                    // polls, and on arrival PaymentArrived stops the timer and reloads without a
                    // second popup.
                    outcome = SuccessPopup(adding ? L["plans.change.added"] : L["plans.change.immediate"], p.Accent);
                    awaited = null;
                    await Load(force: true);
                    WatchServer();
                    break;
                case ChangePlanResult.Ok changed:
                {
                    // Cambio a fine periodo: non e' stato addebitato nulla.
                    if (removing)
                    {
                        Log.Info($"Piani: ritorno al Bronzo programmato al {When(changed.EffectiveAtUtc)}");
                        // Passing free selects the free-plan charge sentence, which also names the
                        // target and base plans.
                        outcome = new OutcomePopup(L["plans.outcome.scheduled.title"], ScheduledText(changed, free: true));
                    }
                    else
                    {
                        Log.Info($"Piani: cambio verso {p.Code} programmato al {When(changed.EffectiveAtUtc)}");
                        outcome = new OutcomePopup(L["plans.outcome.scheduled.title"], ScheduledText(changed));
                    }
                    break;
                }
                // A missing subscription falls back to a normal purchase, as in ChangeTo.
                case ChangePlanResult.Refused { Code: "no_subscription" }:
                    await Start("subscription", p.Code, period);
                    break;
                case ChangePlanResult.Refused refused:
                    Log.Warn($"Piani: cambio verso {p.Code} rifiutato [{refused.Code}]");
                    outcome = RefusedPopup(refused.Code);
                    break;
                case ChangePlanResult.Failure unreachable:
                    Log.Warn($"Piani: cambio verso {p.Code} non riuscito, server non raggiungibile [{unreachable.Code}]");
                    outcome = UnreachablePopup();
                    break;
            }
        }
        finally
        {
            // In ogni caso si rilegge il riepilogo, che mostra l'eventuale cambio programmato.
            summary = await LoadSummary();
        }
    }

    /// <summary>
    /// Ignored while the change is being sent, so the modal stays until the answer arrives.
    /// </summary>
    private void CancelScheduled()
    {
        if (schedulingBusy)
        {
            return;
        }

        pendingScheduled = null;
    }

    /// <summary>
    /// Passes adding as false because that flag only affects the immediate success wording, and a
    /// scheduled change is not expected to use it. The busy flags mark the target card while the
    /// request runs.
    /// </summary>
    private async Task ConfirmScheduled()
    {
        if (pendingScheduled is not { } scheduled || schedulingBusy)
        {
            return;
        }

        schedulingBusy = true;
        busy = true;
        busyKey = scheduled.Tier.Code;
        try
        {
            // Ogni risposta, anche un rifiuto, chiude la domanda.
            pendingScheduled = null;
            await ExecuteChange(scheduled.Tier, false, scheduled.Removing);
        }
        finally
        {
            schedulingBusy = false;
            busy = false;
            busyKey = null;
        }
    }

    /// <summary>
    /// Cancels the scheduled change and reloads. A no_pending_change refusal also just reloads, so
    /// the card matches the server without an error popup.
    /// </summary>
    private async Task CancelScheduledChange()
    {
        if (cancelChangeBusy)
        {
            return;
        }

        cancelChangeBusy = true;
        outcome = null;
        // Read before the call and the reload, so the message names the AI plan as it was when the
        // button was pressed.
        var keeping = snapshot.AiPlan?.NameIn(L.Current) ?? "";
        try
        {
            switch (await Billing.CancelPendingChangeAsync())
            {
                case ChangePlanResult.Ok:
                    Log.Info("Piani: cambio programmato annullato");
                    Entitlements.ExpectChange();
                    await Load(force: true);
                    outcome = new OutcomePopup(L["plans.change.canceled.title"],
                        string.Format(L["plans.change.canceled.body"], keeping));
                    break;
                case ChangePlanResult.Refused { Code: "no_pending_change" }:
                    // Gia' annullato (magari da un altro dispositivo): si rilegge senza mentire.
                    Log.Info("Piani: nessun cambio programmato da annullare, si ricarica");
                    await Load(force: true);
                    break;
                case ChangePlanResult.Refused refused:
                    Log.Warn($"Piani: annullamento del cambio rifiutato [{refused.Code}]");
                    outcome = RefusedPopup(refused.Code);
                    break;
                case ChangePlanResult.Failure unreachable:
                    Log.Warn($"Piani: annullamento del cambio non inviato, server non raggiungibile [{unreachable.Code}]");
                    outcome = UnreachablePopup();
                    break;
            }
        }
        finally
        {
            cancelChangeBusy = false;
        }
    }

    /// <summary>
    /// Converts to local time and prints the short date of the current culture; null prints "-".
    /// ToLocalTime treats values of unspecified kind as UTC.
    /// </summary>
    private static string When(DateTime? utc)
        => utc?.ToLocalTime().ToString("d") ?? "-";

    /// <summary>La data in cui il cambio programmato entra in vigore e, se noto, l'addebito
    /// del rinnovo successivo.</summary>
    private string ScheduledText(ChangePlanResult.Ok ok, bool free = false)
    {
        // Without a renewal total only the effective date is given. Otherwise the charge sentence
        // is appended, in its free-plan form when free is set.
        var line = string.Format(L["plans.change.scheduled_ends"], When(ok.EffectiveAtUtc));
        if (ok.RenewalTotalCents is not { } totals)
        {
            return line;
        }

        var charge = free
            ? string.Format(L["plans.change.scheduled_charge_free"], PlanName(ok.Tier), BaseName, Euro(totals), When(ok.EffectiveAtUtc))
            : string.Format(L["plans.change.scheduled_charge"], Euro(totals), When(ok.EffectiveAtUtc));
        return $"{line} {charge}";
    }

    /// <summary>
    /// Falls back to a fixed literal when the snapshot has no app plan.
    /// </summary>
    private string BaseName => snapshot.AppPlan?.NameIn(L.Current) ?? "PokerImprove";

    /// <summary>
    /// True only for a known plan whose monthly price is exactly zero. An unknown code or a null
    /// price gives false.
    /// </summary>
    private bool IsFreePlan(string code)
    {
        var plan = snapshot.Plans.FirstOrDefault(p => string.Equals(p.Code, code, StringComparison.OrdinalIgnoreCase));
        return plan is { PriceMonthCents: 0 };
    }

    /// <summary>Fine del periodo pagato: la scadenza dell'abbonamento all'app.</summary>
    private DateTime? RenewalUtc => snapshot.State?.App.ExpiresAtUtc;

    /// <summary>Il canone dello stesso periodo sotto la fascia nuova: serve a mostrare al
    /// giocatore cosa spendera' dalla prossima scadenza, non solo l'addebito di oggi.</summary>
    private int RecurringTotal(ChangePlanPreviewResult.Ok quote)
    {
        // Missing parts count as zero. For example, an annual quote with an app yearly price of
        // 9000 cents and RecurringCents of 3000 gives 12000, shown as €120.00.
        var appRecurring = quote.Period == "annual" ? snapshot.AppPlan?.PriceYearCents : snapshot.AppPlan?.PriceMonthCents;
        return (appRecurring ?? 0) + (quote.RecurringCents ?? 0);
    }

    /// <summary>
    /// Short local time of the quote expiry, or "-" when it is null.
    /// </summary>
    private static string ValidUntil(DateTime? utc)
        => utc?.ToLocalTime().ToString("t") ?? "-";

    /// <summary>
    /// Ignored while confirmation runs. Otherwise it drops the quote and resets consent and error.
    /// </summary>
    private void CancelChange()
    {
        if (confirming)
        {
            return;
        }

        pendingChange = null;
        consentGiven = false;
        confirmError = null;
    }

    /// <summary>
    /// Spends the quote by its id and handles each outcome. Every answer except a network failure
    /// closes the modal. A failure keeps it open on the same quote.
    /// </summary>
    private async Task ConfirmChange()
    {
        if (pendingChange is not { } change || !consentGiven || confirming)
        {
            return;
        }

        var tier = change.Tier;
        confirming = true;
        confirmError = null;
        outcome = null;
        try
        {
            // QuoteId is non-null because pendingChange is only set in ChangeTo's branch that
            // requires it.
            switch (await Billing.ConfirmChangePlanAsync(change.Quote.QuoteId!))
            {
                // Paid at once: the popup is shown now, so awaited is cleared, and WatchServer
                // polls until the entitlements settle.
                case ChangePlanConfirmResult.Ok { Outcome: "paid" } paid:
                    pendingChange = null;
                    Log.Ok($"Piani: cambio verso {paid.Tier} pagato ({Euro((int)paid.AmountCents)})");
                    outcome = SuccessPopup(string.Format(L["plans.change.paid"],
                        Euro((int)paid.AmountCents), tier.NameIn(L.Current)), tier.Accent);
                    awaited = null;
                    await Load(force: true);
                    WatchServer();
                    break;
                case ChangePlanConfirmResult.Ok requires when requires.Outcome == "requires_action":
                {
                    pendingChange = null;
                    // A missing or non-https invoice address leaves nothing opened. The popup then
                    // uses the no-URL wording, and the log notes which case happened.
                    var opened = ExternalLink.TryOpen(Nav, requires.HostedInvoiceUrl);
                    var note = !opened
                        ? requires.HostedInvoiceUrl is { Length: > 0 } ? " (pagina della fattura non aperta: indirizzo non https)" : " (senza pagina della fattura)"
                        : "";
                    Log.Info($"Piani: cambio verso {requires.Tier} in attesa della conferma della banca{note}");
                    outcome = new OutcomePopup(L["plans.outcome.browser.title"],
                        L[opened ? "plans.change.requires_action" : "plans.change.requires_action_nourl"], Waiting: true);
                    // Built with no pack, no starting balance and Brand false, so arrival is
                    // judged by ExpectedChangeArrived and celebrated with the plan's accent.
                    awaited = new AwaitedPayment(
                        string.Format(L["plans.change.paid"], Euro((int)requires.AmountCents), tier.NameIn(L.Current)),
                        $"cambio verso {requires.Tier} dopo la conferma della banca",
                        null, null, tier.Accent, false);
                    checkoutStarted = true;
                    // Same wait window as a checkout, so Dispose and OnAppActivated handle this
                    // wait the same way.
                    waitOpenUntil = DateTime.UtcNow + MelraNo.Cloud.Subscriptions.PaymentWaitStore.OpenFor;
                    WatchServer();
                    break;
                }
                case ChangePlanConfirmResult.Ok { Outcome: "card_declined" } declined:
                    pendingChange = null;
                    Log.Warn($"Piani: cambio verso {declined.Tier} rifiutato dalla carta [{declined.DeclineCode ?? "motivo non indicato"}]");
                    outcome = new OutcomePopup(L["plans.outcome.declined.title"], L["plans.change.card_declined"]);
                    break;
                // This bare Ok case must follow the named outcomes because it matches any Ok. The
                // unknown outcome string reaches RefusalText's generic text.
                case ChangePlanConfirmResult.Ok unknown:
                    pendingChange = null;
                    Log.Warn($"Piani: cambio verso {unknown.Tier} con un esito sconosciuto [{unknown.Outcome}]");
                    outcome = RefusedPopup(unknown.Outcome);
                    break;
                // Missing billing data closes the quote and opens the profile form. After saving,
                // ChangeTo asks for a fresh preview.
                case ChangePlanConfirmResult.Refused refused when BillingProfileCodes.AsksForProfile(refused.Code):
                    pendingChange = null;
                    Log.Info($"Piani: pagamento del cambio verso {tier.Code} fermo, mancano dati per la fattura [{refused.Code}]");
                    OpenProfile(change: tier);
                    break;
                case ChangePlanConfirmResult.Refused refused:
                    pendingChange = null;
                    Log.Warn($"Piani: pagamento del cambio verso {tier.Code} rifiutato [{refused.Code}]");
                    outcome = RefusedPopup(refused.Code);
                    break;
                case ChangePlanConfirmResult.Failure unreachable:
                    // Nessun esito: il server non ha risposto e il preventivo resta spendibile.
                    Log.Warn($"Piani: pagamento del cambio verso {tier.Code} non inviato, server non raggiungibile [{unreachable.Code}]");
                    // pendingChange stays set, so the modal remains with the error and the consent
                    // tick kept, ready to retry the same quote.
                    confirmError = L["plans.error.network"];
                    break;
            }
        }
        finally
        {
            // Releases the pay button whatever the answer; consent is cleared only when the modal
            // has closed.
            confirming = false;
            // Chiusa la domanda, il prossimo preventivo parte senza consenso gia' dato.
            if (pendingChange is null)
            {
                consentGiven = false;
            }
        }
    }

    /// <summary>
    /// Behind the popup's refresh button: asks the server to resync, reloads, then checks whether
    /// the awaited payment has landed.
    /// </summary>
    private async Task RefreshAfterCheckout()
    {
        if (refreshing)
        {
            return;
        }

        busy = true;
        refreshing = true;
        try
        {
            // Si chiede al backend di rileggere Stripe prima di rileggere lo stato.
            var resync = await Billing.ResyncAsync();
            Log.Info($"Piani: Aggiorna, rilettura da Stripe [{ResyncText(resync)}]");

            // Un pagamento annullato per il paese di fatturazione chiude l'attesa subito.
            if (resync.CountryRefused)
            {
                Log.Warn("Piani: pagamento annullato dal server, indirizzo di fatturazione fuori dallo SEE");
                // Ends the wait completely and forgets the awaited payment before the country
                // popup replaces the wait popup.
                StopWatching();
                awaited = null;
                outcome = new OutcomePopup(L["plans.outcome.country.title"], L["plans.outcome.country.body"]);
                // quiet keeps the catalogue on screen instead of switching to the loading line.
                await Load(force: true, quiet: true);
                return;
            }

            await Load(force: true);

            // If the payment is still missing, the ticker had stopped and something is still
            // awaited, polling restarts. If it arrived, PaymentArrived has already shown the
            // success popup.
            if (!await PaymentArrived() && pendingTicker is null && awaited is not null)
            {
                WatchServer();
            }
        }
        finally
        {
            busy = false;
            refreshing = false;
        }
    }

    /// <summary>
    /// Log tag for a resync result; for example, an Ok with outcome "x" and detail "y" prints "x:
    /// y".
    /// </summary>
    private static string ResyncText(ResyncResult r) => r switch
    {
        ResyncResult.Ok ok => ok.Detail is null ? ok.Outcome : $"{ok.Outcome}: {ok.Detail}",
        ResyncResult.Refused refused => refused.Code,
        ResyncResult.Failure failure => failure.Code,
        _ => "?",
    };

    /// <summary>
    /// Tells the entitlement service a change is coming, then starts polling. Both the arrival test
    /// and ChangePending depend on that signal.
    /// </summary>
    private void WatchServer()
    {
        Entitlements.ExpectChange();
        StartTicker();
    }

    /// <summary>Il backend agisce un istante dopo il ritorno, e a volte dopo la prima lettura:
    /// l'attesa guarda da sola ogni pochi secondi mentre e' in primo piano.
    /// Chi torna a app chiusa non accende nulla qui: OnInitializedAsync riprende l'attesa
    /// salvata al ritorno.</summary>
    private void StartTicker()
    {
        // The old timer is disposed first, so at most one polling loop runs.
        pendingTicker?.Dispose();
        pendingTicker = new System.Timers.Timer(TimeSpan.FromSeconds(5)) { AutoReset = true };
        // Elapsed fires on a thread-pool thread. InvokeAsync moves the work onto the renderer's
        // context, and the null test drops ticks queued after the timer was stopped.
        pendingTicker.Elapsed += (_, _) => InvokeAsync(async () =>
        {
            if (pendingTicker is null)
            {
                return;
            }

            await LoadState();
            // Un rifiuto della banca non scrive nulla lato server: si chiude l'attesa qui,
            // senza dichiarare arrivato il pagamento.
            if (!await PaymentArrived() && !Entitlements.ChangePending)
            {
                ExpireWait();
            }

            // Timer work is not a UI event, so the component does not re-render unless asked.
            StateHasChanged();
        });
        pendingTicker.Start();
    }

    /// <summary>Controlla se il pagamento atteso e' arrivato e, se si', mostra la
    /// congratulazione e rilegge la pagina.</summary>
    private async Task<bool> PaymentArrived()
    {
        // Decides arrival and, when it has happened, ends the wait and reloads quietly. The result
        // tells callers whether polling can stop.
        bool arrived;
        // Un pacchetto si dimostra da fuori: il saldo che cresce di quel tanto.
        if (awaited is { Pack: { } pack } waiting)
        {
            var after = (await Credits.GetAsync(forceRefresh: true))?.Total;
            // TopUpArrival.Seen compares the balance read before checkout with the current one,
            // using the pack's credits.
            arrived = MelraNo.Cloud.Credits.TopUpArrival.Seen(waiting.CreditsBefore, after, pack.Credits);
        }
        else
        {
            // A subscription or plan change counts as arrived when the entitlement service reports
            // the expected change.
            arrived = Entitlements.ExpectedChangeArrived;
        }

        if (!arrived)
        {
            return false;
        }

        // StopWatching closes the ticker, checkoutStarted and the window, so a later activation
        // finds nothing to recheck.
        StopWatching();
        if (awaited is { } paid)
        {
            Log.Ok($"Piani: pagamento arrivato ({paid.What})");
            outcome = SuccessPopup(paid.SuccessBody, paid.Accent, credits: paid.Pack is not null, brand: paid.Brand);
            awaited = null;
        }

        // The reload is quiet, so the success popup appears over the catalogue rather than over
        // the loading line.
        await Load(force: true, quiet: true);
        return true;
    }

    /// <summary>Solo l'abbonamento, senza listini ne' consensi.</summary>
    private async Task LoadState()
    {
        // Used by the ticker and the activation checks. It refreshes entitlements and eligibility
        // but leaves packs, costs, summary and withdrawal count alone.
        snapshot = await Entitlements.RefreshStateAsync();
        topUp = TopUpGate.Evaluate(snapshot.Known ? snapshot.State : null, snapshot.AiPlan, DateTime.UtcNow);
    }

    /// <summary>Niente pagamento durante l'attesa: si smette di guardare, si ricontrolla al
    /// ritorno nell'app.</summary>
    private void ExpireWait()
    {
        // Unlike StopWatching, it leaves checkoutStarted and waitOpenUntil set, so an app
        // activation within the window checks once more.
        pendingTicker?.Dispose();
        pendingTicker = null;
        if (awaited is { } paid)
        {
            Log.Info($"Piani: nessun pagamento nei primi minuti ({paid.What}): si controlla al ritorno nell'app");
        }
    }

    /// <summary>
    /// Ends the wait completely. It keeps awaited, which each caller clears or uses for the popup.
    /// </summary>
    private void StopWatching()
    {
        pendingTicker?.Dispose();
        pendingTicker = null;
        checkoutStarted = false;
        waitOpenUntil = null;
    }

    /// <summary>
    /// Runs on the renderer's context through InvokeAsync, because the broker's event does not
    /// arrive as a UI event.
    /// </summary>
    private void OnAppActivated()
    {
        InvokeAsync(async () =>
        {
            // Dopo la pagina della carta di Stripe si rilegge subito lo stato.
            if (externalOpened && !activationCheck)
            {
                // The card update path comes first and returns, so a checkout wait is only checked
                // on a later activation.
                await CheckAfterExternal();
                return;
            }

            // Returns when there is no wait, when the ticker is already polling, or while another
            // check is in progress.
            if (!checkoutStarted || pendingTicker is not null || activationCheck)
            {
                return;
            }

            // A missing or expired window ends the wait for good and forgets what was awaited.
            if (waitOpenUntil is not { } until || DateTime.UtcNow >= until)
            {
                if (awaited is { } paid)
                {
                    Log.Info($"Piani: pagamento non piu' possibile ({paid.What}), l'attesa si chiude");
                }
                StopWatching();
                awaited = null;
                return;
            }

            // Marks the check as running so overlapping activations return early until it
            // finishes.
            activationCheck = true;
            try
            {
                await LoadState();
                if (await PaymentArrived())
                {
                    StateHasChanged();
                }
            }
            finally
            {
                activationCheck = false;
            }
        });
    }

    /// <summary>Al ritorno dalla pagina di Stripe si chiede al backend di rileggere Stripe e
    /// si chiude l'avviso se l'abbonamento e' di nuovo in regola.</summary>
    private async Task CheckAfterExternal()
    {
        // Resyncs, then refreshes state and the summary that the past-due and canceling notices
        // read.
        activationCheck = true;
        try
        {
            var resync = await Billing.ResyncAsync();
            Log.Info($"Piani: ritorno dalla pagina di Stripe, rilettura da Stripe [{ResyncText(resync)}]");
            await LoadState();
            summary = await LoadSummary();
            // Pagato davvero (carta nuova o rinnovo indietro): il banner non va piu' mostrato.
            if (!AppCanceling && !AppPastDue)
            {
                // While still canceling or past due, externalOpened stays true, so every later
                // activation checks again.
                Log.Info("Piani: abbonamento di nuovo in regola, l'avviso si chiude");
                externalOpened = false;
                cardMessage = null;
            }

            // Needed because this runs from the activation handler, outside any UI event.
            StateHasChanged();
        }
        finally
        {
            activationCheck = false;
        }
    }

    /// <summary>
    /// Restores the wait saved by an earlier instance, then checks for the payment right away.
    /// </summary>
    private async Task ResumeWait(PaymentWait wait)
    {
        awaited = wait.Awaited;
        checkoutStarted = true;
        waitOpenUntil = wait.OpenUntilUtc;
        Log.Info($"Piani: attesa ripresa al ritorno ({wait.Awaited?.What ?? "senza pagamento da congratulare"})");
        // Il pagamento puo' essere gia' arrivato mentre non si guardava.
        if (!await PaymentArrived())
        {
            // When ChangePending is false no timer starts, but checkoutStarted stays set, so the
            // next activation within the window still checks.
            if (Entitlements.ChangePending)
            {
                StartTicker();
            }
        }
    }

    /// <summary>
    /// Detaches from the broker and stops polling, then saves the wait if one is still open.
    /// </summary>
    public void Dispose()
    {
        Activation.Activated -= OnAppActivated;
        pendingTicker?.Dispose();
        pendingTicker = null;
        // Solo un'attesa ancora aperta si riprende al prossimo avvio.
        if (checkoutStarted && waitOpenUntil is { } until && Auth.Current?.UserId is { } userId)
        {
            // Saved only when there is an open wait, a window end and a signed-in user. A wait
            // closed by StopWatching is not saved.
            Waits.Save(new PaymentWait(userId, awaited, until));
        }
    }

    /// <summary>
    /// Maps server refusal codes to localized text. Any other code shows the generic sentence with
    /// the code inserted.
    /// </summary>
    private string RefusalText(string code) => code switch
    {
        "country_not_supported" => L["plans.refused.country_not_supported"],
        "app_required" => L["plans.refused.app_required"],
        "already_subscribed" => L["plans.refused.already_subscribed"],
        "topup_requires_paid_ai" => L["plans.packs.requires_paid_ai"],
        "billing_not_configured" => L["plans.refused.billing_not_configured"],
        "price_not_configured" => L["plans.refused.price_not_configured"],
        "no_subscription" => L["plans.refused.no_subscription"],
        "same_tier" => L["plans.refused.same_tier"],
        "not_purchasable" => L["plans.refused.not_purchasable"],
        "pending_change" => L["plans.refused.pending_change"],
        "subscription_not_active" => L["plans.refused.subscription_not_active"],
        "subscription_canceling" => L["plans.refused.subscription_canceling"],
        "already_canceling" => L["plans.refused.already_canceling"],
        "no_pending_change" => L["plans.refused.no_pending_change"],
        "no_customer" => L["account.payments.none"],
        "quote_not_found" or "quote_expired" => L["plans.refused.quote_expired"],
        "quote_stale" => L["plans.refused.quote_stale"],
        "quote_consumed" => L["plans.refused.quote_consumed"],
        "consent_changed" => L["plans.refused.consent_changed"],
        "rate_limited" => L["plans.refused.rate_limited"],
        "billing_profile_required" => L["plans.refused.billing_profile_required"],
        "fiscal_code_required" => L["plans.refused.fiscal_code_required"],
        "fiscal_code_invalid" => L["plans.refused.fiscal_code_invalid"],
        _ => string.Format(L["plans.refused.generic"], code),
    };

    /// <summary>
    /// True only when the summary has a subscription and a profile that reports the fiscal code
    /// missing.
    /// </summary>
    private bool FiscalCodeMissing => summary is { HasSubscription: true, Profile: { } p }
        && p.FiscalCodeMissing;

    /// <summary>
    /// Clears the popup and records what to resume. Calling it with no arguments only edits the
    /// profile.
    /// </summary>
    private void OpenProfile(
        (string Code, string Tier, string Period, string? AiCode)? purchase = null,
        SubscriptionPlan? change = null)
    {
        outcome = null;
        profilePurchase = purchase;
        profileChange = change;
        profileOpen = true;
    }

    /// <summary>
    /// Also forgets the pending purchase or change, so closing the form without saving drops it.
    /// </summary>
    private void CloseProfile()
    {
        profileOpen = false;
        profilePurchase = null;
        profileChange = null;
    }

    private async Task ProfileSaved(BillingProfile saved)
    {
        // Captured before CloseProfile clears both fields.
        var purchase = profilePurchase;
        var change = profileChange;
        CloseProfile();
        // Updates the summary locally with the saved profile, starting from BillingSummary.None
        // when there was none, so StartNow sees the new profile without a reload.
        summary = (summary ?? BillingSummary.None) with { Profile = saved };
        if (saved.Country is { } savedCountry)
        {
            country = savedCountry;
        }
        // Shares the updated summary with the entitlement service, as Load does.
        Entitlements.NoteBillingSummary(summary);

        // Si riprende l'acquisto o il cambio di piano che aveva chiesto i dati di fatturazione.
        if (purchase is { } p)
        {
            // StartNow checks Complete again on the saved profile, so an incomplete save reopens
            // the form instead of starting a checkout.
            await StartNow(p.Code, p.Tier, p.Period, p.AiCode);
        }
        else if (change is { } target)
        {
            // ChangeTo asks for a fresh preview instead of reusing an older quote.
            await ChangeTo(target);
        }
    }

    /// <summary>
    /// Reads the snapshot, packs, eligibility, analysis cost, summary and withdrawal count in
    /// order. Only a non-quiet load shows the loading line while these awaits run.
    /// </summary>
    private async Task Load(bool force, bool quiet = false)
    {
        if (!quiet)
        {
            // Event handlers re-render at their first await, so the loading line is visible while
            // the remaining reads run.
            loading = true;
        }

        snapshot = await Entitlements.GetAsync(force);
        // Il periodo segue il primo riferimento utile e resta quello che sceglie il giocatore.
        if (!periodSeeded)
        {
            periodSeeded = true;
            if (snapshot.BillingPeriodCode is { } periodCode)
            {
                period = periodCode;
            }
        }

        // Packs are read even when the snapshot is unknown. Only the summary and the withdrawal
        // count depend on it being known.
        packs = await Credits.GetPacksAsync();
        topUp = TopUpGate.Evaluate(snapshot.Known ? snapshot.State : null, snapshot.AiPlan, DateTime.UtcNow);

        // Il costo dell'analisi offerta, con cui i crediti diventano un numero di analisi.
        IReadOnlyDictionary<string, long> offers = await Credits.GetDepthCostsAsync();
        // The analysis cost is derived from the offered depth costs.
        analysisCost = AnalysisQuota.CostOfOfferedAnalysis(offers);

        // An unknown snapshot skips the summary read and leaves summary null.
        summary = snapshot.Known ? await LoadSummary() : null;
        // Il paese del profilo di fatturazione prevale su quello dedotto dalla regione.
        country = summary?.Profile?.Country is { } readCountry ? readCountry : country;
        if (summary is not null)
        {
            Entitlements.NoteBillingSummary(summary);
        }

        // Gli acquisti ancora recedibili: se ce ne sono, la pagina rimanda al recesso.
        withdrawablePurchases = snapshot.Known ? await CountWithdrawablePurchases() : 0;

        if (!quiet)
        {
            loading = false;
        }
    }

    /// <summary>Quanti contratti recedibili ha il giocatore, registrazione esclusa.</summary>
    private async Task<int> CountWithdrawablePurchases()
    {
        // Counts only successful lists. Refusals, failures and any other result give zero, so the
        // withdrawal card stays hidden.
        switch (await Withdrawal.ListAsync())
        {
            case WithdrawalListResult.Ok ok:
                // For example, three contracts of which one has kind "registration" give 2.
                return ok.List.Contracts.Count(c => c.Kind != "registration");
            case WithdrawalListResult.Refused refused:
                // Niente numero, niente avviso.
                Log.Warn($"Piani: contratti recedibili non letti [{refused.Code}]");
                return 0;
            case WithdrawalListResult.Failure unreachable:
                // Raggiungibile sulla pagina del recesso: dirlo li', non qui.
                Log.Warn($"Piani: contratti recedibili non letti [{unreachable.Code}]");
                return 0;
            default:
                return 0;
        }
    }

    /// <summary>
    /// Navigates to the account page's withdrawal section.
    /// </summary>
    private void GoWithdrawal() => Nav.NavigateTo("account?sezione=recesso");

    /// <summary>
    /// Lays the cards of one line in a grid. The baseline flag adds the classes for the app row.
    /// </summary>
    private RenderFragment PlanRow(IReadOnlyList<SubscriptionPlan> plans, bool baseline = false) => builder =>
    {
        builder.OpenElement(0, "div");
        builder.AddAttribute(1, "class", "plan-grid " + (baseline ? "plan-grid-base" : ""));
        foreach (var p in plans)
        {
            RenderPlanCard(builder, p, baseline);
        }
        builder.CloseElement();
    };

    private void RenderPlanCard(RenderTreeBuilder builder, SubscriptionPlan p, bool baseline)
    {
        // Computed once and used for the current pill. IsPaidCurrent calls IsCurrent again when
        // choosing the button.
        var current = IsCurrent(p);
        var tier = TierIdentity.Of(p.Accent);
        builder.OpenElement(0, "div");
        builder.AddAttribute(1, "class", "plan-card " + CardClass(tier) + " " + (baseline ? "plan-base" : ""));
        builder.AddMarkupContent(2, "<div class=\"plan-mat\"></div>");
        builder.OpenElement(3, "div");
        builder.AddAttribute(4, "class", "plan-body");

        builder.OpenElement(5, "div");
        builder.AddAttribute(6, "class", "plan-head");
        builder.OpenElement(7, "div");
        builder.OpenElement(8, "div");
        builder.AddAttribute(9, "class", "plan-name");
        builder.AddContent(10, p.NameIn(L.Current).ToUpperInvariant());
        builder.CloseElement();
        // Only AI plans show the stake ceiling line.
        if (p.Line == SubscriptionLine.Ai)
        {
            builder.OpenElement(11, "div");
            builder.AddAttribute(12, "class", "plan-ceiling");
            builder.AddContent(13, CeilingLabel(p));
            builder.CloseElement();
        }
        builder.CloseElement();
        // The emblem appears only for a tier with a positive level. Plans without a known accent
        // have no tier.
        if (tier is { Level: > 0 })
        {
            builder.OpenElement(14, "div");
            builder.AddAttribute(15, "class", "plan-emblem");
            builder.OpenComponent<RankEmblem>(16);
            builder.AddComponentParameter(17, "Tier", tier);
            builder.CloseComponent();
            builder.CloseElement();
        }
        builder.CloseElement();

        builder.OpenElement(18, "div");
        builder.AddAttribute(19, "class", "plan-price");
        builder.AddContent(20, PriceLabel(p));
        builder.CloseElement();
        // Appears only on the annual tab for plans with a positive yearly price.
        if (MonthlyEquivalent(p) is { } perMonth)
        {
            builder.OpenElement(21, "div");
            builder.AddAttribute(22, "class", "plan-quota");
            builder.AddContent(23, string.Format(L["plans.price_year_equiv"], perMonth));
            builder.CloseElement();
        }
        if (BuyInLabel(p) is { } buyIn)
        {
            builder.OpenElement(24, "div");
            builder.AddAttribute(25, "class", "plan-buyin");
            builder.AddContent(26, buyIn);
            builder.CloseElement();
        }

        // Unlimited takes precedence over the analysis count, and the analysis count over raw
        // credits. A plan shows at most one of the three.
        if (p.HasUnlimitedAnalyses)
        {
            builder.OpenElement(27, "div");
            builder.AddAttribute(28, "class", "plan-credits");
            builder.AddContent(29, L["plans.unlimited"]);
            builder.CloseElement();
            var (unBefore, unAfter) = LegalTexts.SplitAroundLink(L["plans.unlimited.note"]);
            builder.OpenElement(30, "div");
            builder.AddAttribute(31, "class", "plan-quota");
            builder.AddContent(32, unBefore);
            builder.OpenElement(33, "a");
            builder.AddAttribute(34, "href", LegalTexts.UnlimitedTermsUrl(L.Current));
            builder.AddContent(35, L["plans.unlimited.note_link"]);
            builder.CloseElement();
            builder.AddContent(36, unAfter);
            builder.CloseElement();
        }
        else if (MonthlyAnalyses(p) is { } analyses)
        {
            // Shown when the plan's credits convert to an analysis count.
            builder.OpenElement(37, "div");
            builder.AddAttribute(38, "class", "plan-credits");
            builder.AddContent(39, string.Format(L["plans.analyses.month"], analyses));
            builder.CloseElement();
            // The daily figure uses the exact or approximate wording as PlanPitch reports it.
            if (PlanPitch.PerDay(analyses) is { } daily)
            {
                builder.OpenElement(40, "div");
                builder.AddAttribute(41, "class", "plan-quota");
                builder.AddContent(42, string.Format(daily.Exact ? L["plans.analyses.day"] : L["plans.analyses.day_about"], daily.Analyses));
                builder.CloseElement();
            }
        }
        else if (p.MonthlyCredits is { } credits && credits > 0)
        {
            // Raw credits are the fallback when no analysis count is available, and only when
            // positive.
            builder.OpenElement(43, "div");
            builder.AddAttribute(44, "class", "plan-credits");
            builder.AddContent(45, string.Format(L["plans.credits"], credits));
            builder.CloseElement();
        }

        builder.OpenElement(46, "div");
        builder.AddAttribute(47, "class", "plan-foot");
        if (current)
        {
            builder.OpenElement(48, "span");
            builder.AddAttribute(49, "class", "plan-pill active");
            builder.AddContent(50, L["plans.current"]);
            builder.CloseElement();
        }
        // FreeMonths returns zero when the yearly saving is under one month, so no pill appears;
        // for example, monthly 1000 and yearly 10000 cents give 2.
        if (FreeMonths(p) is var years and > 0)
        {
            // Il periodo piu' lungo costa meno a mese: il vantaggio di prepagare e' detto una volta sola.
            builder.OpenElement(51, "span");
            builder.AddAttribute(52, "class", "plan-pill free-months");
            builder.AddContent(53, years == 1 ? L["plans.year_free_one"] : string.Format(L["plans.year_free"], years));
            builder.CloseElement();
        }

        // Picks one button: disabled active for a paid current plan, add, change or remove on the
        // AI row when the app is paid, activate-with-app for paid AI plans otherwise, and plain
        // activate for other paid plans.
        if (IsPaidCurrent(p))
        {
            builder.OpenElement(54, "button");
            builder.AddAttribute(55, "class", "btn primary plan-btn");
            builder.AddAttribute(56, "disabled", true);
            builder.AddContent(57, L["plans.active"]);
            builder.CloseElement();
        }
        else if (p.Line == SubscriptionLine.Ai && IsAppPaid)
        {
            // A paid AI plan reads change when a paid AI plan is already active and add otherwise.
            // Both go through ChangeTo's preview.
            if (p.PriceMonthCents > 0)
            {
                PlanButton(builder, "btn primary plan-btn", p.Code, HasPaidAi ? L["plans.change"] : L["plans.add_ai"], () => ChangeTo(p));
            }
            else if (HasPaidAi && p.PriceMonthCents == 0)
            {
                // A free AI plan offers removal only while a paid AI plan is active; otherwise it
                // gets no button.
                PlanButton(builder, "btn plan-btn", p.Code, L["plans.remove_ai"], () => ChangeTo(p));
            }
        }
        else if (p.Line == SubscriptionLine.Ai && p.PriceMonthCents > 0)
        {
            // Without a paid app, a paid AI plan is bought together with the app plan in one
            // checkout.
            PlanButton(builder, "btn primary plan-btn", p.Code, L["plans.activate_with_app"], () => BuyWithApp(p));
        }
        else if (p.PriceMonthCents > 0)
        {
            // Reached by paid app plans. Free plans that are not current get no button at all.
            PlanButton(builder, "btn primary plan-btn", p.Code, L["plans.activate"], () => Buy(p));
        }
        builder.CloseElement();

        builder.CloseElement();
        builder.CloseElement();
    }

    /// <summary>
    /// All plan buttons share the busy flag, so while one request runs every card is disabled and
    /// only busyKey's card spins.
    /// </summary>
    private void PlanButton(RenderTreeBuilder builder, string cssClass, string code, string label, Func<Task> onClick)
    {
        builder.OpenElement(0, "button");
        builder.AddAttribute(1, "class", cssClass + BusyClass(code));
        builder.AddAttribute(2, "disabled", busy);
        builder.AddAttribute(3, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, onClick));
        builder.AddContent(4, label);
        builder.CloseElement();
    }

    /// <summary>Quante analisi al mese valgono i crediti del piano, al costo dell'analisi
    /// offerta. Nulla se il costo non e' ancora noto.</summary>
    private long? MonthlyAnalyses(SubscriptionPlan p)
        => AnalysisQuota.Of(p.MonthlyCredits, analysisCost ?? 0);

    /// <summary>La fascia di gioco per cui il piano e' pensato: niente ancora, niente riga.</summary>
    private string? BuyInLabel(SubscriptionPlan p)
    {
        // Without an anchor from PlanPitch, the card shows no buy-in line.
        if (PlanPitch.BuyIn(p) is not { } anchor)
        {
            return null;
        }

        // Checked in order: an inexact anchor uses the less wording even if it is also uncapped.
        var key = anchor switch
        {
            { Exact: false } => "plans.buyin.less",
            { Uncapped: true } => "plans.buyin.uncapped",
            _ => "plans.buyin",
        };
        return string.Format(L[key], anchor.Level);
    }

    /// <summary>La classe di colore del grado, con l'animazione se il grado la prevede.</summary>
    private static string CardClass(TierIdentity? tier)
    {
        // A null tier gives no colour class. Tiers that move also get the animation class.
        if (tier is null)
        {
            return "";
        }

        return tier.Moves ? $"{tier.AccentClass} plan-moves" : tier.AccentClass;
    }

    /// <summary>Confronto col piano effettivo, deciso dallo stato degli abbonamenti.</summary>
    private bool IsCurrent(SubscriptionPlan p) => snapshot.IsCurrentPlan(p, DateTime.UtcNow);

    /// <summary>
    /// Annual pricing applies only on the annual tab and only for plans with a positive yearly
    /// price. Other plans keep showing their monthly price there.
    /// </summary>
    private bool ShowAnnual(SubscriptionPlan p)
        => period == "annual" && p.PriceYearCents is > 0;

    private string PriceLabel(SubscriptionPlan p)
    {
        var annual = ShowAnnual(p);
        var amount = (annual ? p.PriceYearCents : p.PriceMonthCents) ?? 0;
        // A zero amount, or a missing price, shows the free label instead of €0.00.
        if (amount == 0)
        {
            return L["plans.free"];
        }

        // Sull'annuale il prezzo scritto in grande e' quello del periodo, non il residuo di mese.
        var key = p.Line == SubscriptionLine.Ai
            ? (annual ? "plans.price_addon_year" : "plans.price_addon")
            : (annual ? "plans.price_year" : "plans.price_month");
        return string.Format(L[key], Euro(amount));
    }

    /// <summary>Il prezzo annuale diviso per dodici, mostrato solo quando si vede l'annuale.</summary>
    private string? MonthlyEquivalent(SubscriptionPlan p)
    {
        // The base check ensures a positive yearly price before dividing.
        if (!ShowAnnual(p) || p.PriceYearCents is not > 0)
        {
            return null;
        }

        // Rounds half away from zero; for example, 9999 cents gives 833.25, shown as €8.33, and
        // 10002 cents gives 833.5, shown as €8.34.
        return Euro((int)Math.Round(p.PriceYearCents!.Value / 12m, MidpointRounding.AwayFromZero));
    }

    /// <summary>
    /// The ceiling is printed with invariant culture after a fixed "NL" prefix. A plan without a
    /// ceiling gets the any-stake label.
    /// </summary>
    private string CeilingLabel(SubscriptionPlan p)
        => p.StakeCeilingCents is { } cents
            ? string.Format(L["plans.ceiling"], $"NL{cents.ToString(System.Globalization.CultureInfo.InvariantCulture)}")
            : L["plans.ceiling.any"];

    /// <summary>Quante analisi valgono i crediti di un pacchetto. Senza il prezzo
    /// dell'analisi non si adorna il numero: meglio una riga scarna di una bugia.</summary>
    private string? QuotaText(long credits)
    {
        // Returns null when the cost is unknown, when AnalysisQuota gives no count, or when the
        // count is zero or negative.
        if (analysisCost is not { } cost || AnalysisQuota.Of(credits, cost) is not { } analyses || analyses <= 0)
        {
            return null;
        }

        return string.Format(L["plans.quota"], analyses, cost);
    }

    /// <summary>Mesi regalati pagando l'anno in una rata sola: la differenza fra dodici mesi
    /// pieni e il prezzo annuale misurato in mesi, arrotondata a intero.</summary>
    private static int FreeMonths(SubscriptionPlan p)
    {
        // Either price missing or not positive gives zero months.
        var monthly = p.PriceMonthCents ?? 0;
        var yearly = p.PriceYearCents ?? 0;
        if (monthly <= 0 || yearly <= 0)
        {
            return 0;
        }

        // For example, monthly 1000 and yearly 10500 give 1.5, which rounds to 2; yearly 11500
        // gives 0.5, below one, so 0.
        var gratis = 12m - (decimal)yearly / monthly;
        return gratis < 1m ? 0 : (int)Math.Round(gratis, MidpointRounding.AwayFromZero);
    }

    /// <summary>
    /// Divides integer cents by 100 with invariant formatting; for example, 1234 gives "€12.34" and
    /// 0 gives "€0.00".
    /// </summary>
    private static string Euro(int cents)
        => "€" + (cents / 100m).ToString("0.00", System.Globalization.CultureInfo.InvariantCulture);

    /// <summary>Il popup dell'esito di un pagamento o di un cambio.</summary>
    private sealed record OutcomePopup(string Title, string Body, bool Waiting = false, bool Celebrate = false,
        TierIdentity? Tier = null, bool Credits = false, bool Brand = false);
}
