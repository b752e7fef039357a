/*
 * Backs the account page, where the user reads billing, sync, plan and withdrawal state and edits
 * their profile, email, password and username. On initialization it reads the entitlement snapshot
 * and loads the billing summary and receipts only when that snapshot is known. It then always
 * loads the withdrawable contracts and the username. Each section keeps its own busy flag, message
 * and ok flag: a handler sets busy, awaits one service call, clears busy, then maps each result
 * variant to a localized message. Activation and nickname events are subscribed at initialization,
 * removed in Dispose, and touch state only through InvokeAsync.
 */
using Microsoft.AspNetCore.Components;
using Microsoft.JSInterop;
using MelraNo.Cloud.Accounts;
using MelraNo.Cloud.Auth;
using MelraNo.Cloud.Subscriptions;
using MelraNo.Cloud.Sync;
using MelraNo.Cloud.Withdrawal;
using MelraNo.Core.Configuration;
using MelraNo.Core.Localization;
using MelraNo.Core.Notifications;
using MelraNo.Core.Parsing;
using MelraNo.Core.Subscriptions;
using MelraNo.Data;
using MelraNo.Ui.Components;
using MelraNo.Ui.Localization;
using MelraNo.Ui.Services;
using System.Globalization;

namespace MelraNo.Ui.Pages;

/// <summary>
/// Dove l'utente vede cosa gli è stato promesso: il proprio account, la sincronizzazione, i piani, il recesso.
///
/// <para>Gli importi, gli stati e le scadenze non sono calcolati qui ma scritti dal passaggio in cassa:
/// qui li si legge soltanto. E se non si sa è scritto, non se ne parla: meglio una sezione vuota che un
/// diritto inventato.</para>
/// </summary>
[Route("/account")]
public partial class Account : IDisposable
{
    /// <summary>
    /// Null when the last load failed or was never attempted because the entitlement snapshot was
    /// unknown; ProfileSaved falls back to BillingSummary.None in that case.
    /// </summary>
    private MelraNo.Cloud.Subscriptions.BillingSummary? summary;
    private bool cardBusy;
    private string? cardMessage;
    private bool profileOpen;
    private string? profileMessage;
    /// <summary>
    /// Null means loading failed or was not attempted, which is distinct from an empty list of
    /// receipts.
    /// </summary>
    private IReadOnlyList<MelraNo.Cloud.Subscriptions.Receipt>? receipts;
    private string? receiptMessage;
    /// <summary>
    /// UTC deadline set after the card update page opens. While it is set and not passed, each app
    /// activation reloads summary and receipts to detect a new card. It is cleared on expiry or
    /// once a change is seen.
    /// </summary>
    private DateTime? cardPageOpenUntil;
    /// <summary>
    /// Starts empty and is replaced from Nicknames.Rooms() at initialization and on every Changed
    /// event.
    /// </summary>
    private IReadOnlyList<(string Platform, string? Nickname)> rooms = Array.Empty<(string, string?)>();

    /// <summary>
    /// Text in the edit box, while currentUsername holds the last value accepted by the server;
    /// CanSave compares the two ignoring case.
    /// </summary>
    private string username = "";
    private string currentUsername = "";
    /// <summary>
    /// Cleared once GetUsernameAsync returns, whichever variant it returns.
    /// </summary>
    private bool loadingName = true;

    private bool syncing;
    private string? syncMsg;
    private bool syncOk;

    private bool busyName;
    private string? nameMsg;
    private bool nameOk;

    /// <summary>
    /// Moves Idle to AskAddress (StartEmailChange), then to AskCodes once the request is accepted.
    /// It returns to Idle on cancel or when the account email equals pendingEmail.
    /// </summary>
    private EmailStep emailStep = EmailStep.Idle;
    private string newEmail = "";
    private string pendingEmail = "";
    /// <summary>
    /// Captured at request time, so the old-address code is confirmed against it even after
    /// Auth.Current changes.
    /// </summary>
    private string oldEmail = "";
    private string codeOld = "";
    private string codeNew = "";
    /// <summary>
    /// Each flag records one confirmed code; both are reset by a new request and by cancel.
    /// </summary>
    private bool oldConfirmed, newConfirmed;
    private bool busyEmail;
    private bool emailOk;
    private string? emailMsg;

    private bool delOpen;
    private string delPassword = "";
    private bool delBusy;
    private string? delMsg;

    /// <summary>
    /// Null when listing failed, with wdLoadError holding the message.
    /// </summary>
    private WithdrawalList? wdList;
    private string? wdLoadError;
    private bool wdLoading;
    /// <summary>
    /// Contract whose confirmation form is open; setting it to null closes the form.
    /// </summary>
    private WithdrawalContract? wdSelected;
    private string wdName = "";
    private string wdPassword = "";
    private bool wdBusy;
    private string? wdMsg;
    /// <summary>Dove il server ha respinto il contratto: separato dall'errore del caricamento.</summary>
    private string? wdNotice;
    /// <summary>
    /// Result of the last successful submission, shown until CloseOutcome clears it.
    /// </summary>
    private WithdrawalOutcome? wdOutcome;
    /// <summary>
    /// Consumed by the next OnAfterRenderAsync, which scrolls once and resets it.
    /// </summary>
    private bool wdScrollPending;
    /// <summary>
    /// OpenWithdrawal resets this to false, so OpenDelete has to set it after calling
    /// OpenWithdrawal.
    /// </summary>
    private bool wdFromDelete;

    private bool pwOpen;
    private string pwCurrent = "";
    private string pwNew = "";
    private string pwConfirm = "";
    private bool pwBusy;
    private string? pwMsg;
    private bool pwOk;

    /// <summary>
    /// Stays Unknown until Entitlements.GetAsync returns; while unknown, AppCardBorder adds no
    /// style and summary and receipts are not loaded.
    /// </summary>
    private EntitlementSnapshot sub = EntitlementSnapshot.Unknown;

    [Inject] private AppActivationBroker Activation { get; set; } = default!;
    [Inject] private IJSRuntime JS { get; set; } = default!;
    [Inject] private WithdrawalService Withdrawal { get; set; } = default!;
    [Inject] private BillingService Billing { get; set; } = default!;
    [Inject] private AppEnvironment Env { get; set; } = default!;
    [Inject] private AccountDeletionService AccountDeletion { get; set; } = default!;
    [Inject] private ILocalizer L { get; set; } = default!;
    [Inject] private HandParserRegistry Registry { get; set; } = default!;
    [Inject] private AccountNicknameService Nicknames { get; set; } = default!;
    [Inject] private NavigationManager Nav { get; set; } = default!;
    [Inject] private EntitlementService Entitlements { get; set; } = default!;
    [Inject] private ICloudSyncCoordinator SyncCoordinator { get; set; } = default!;
    [Inject] private AccountService AccountSvc { get; set; } = default!;
    [Inject] private AuthService Auth { get; set; } = default!;

    protected override async Task OnInitializedAsync()
    {
        // Both subscriptions are paired with the unsubscriptions in Dispose.
        Activation.Activated += OnAppActivated;
        Nicknames.Changed += OnNicknamesChanged;
        rooms = Nicknames.Rooms();

        sub = await Entitlements.GetAsync(false, CancellationToken.None);
        // Summary and receipts depend on a known snapshot, while withdrawals below are loaded in
        // every case.
        if (sub.Known)
        {
            await LoadSummary();
            await LoadReceipts();
        }
        await LoadWithdrawals();

        // Scrolls only when the query contains the literal sezione=recesso (ordinal,
        // case-sensitive substring) and there is something to show: a load error or at least one
        // contract. An empty list with no error does not scroll.
        wdScrollPending = new Uri(Nav.Uri).Query.Contains("sezione=recesso", StringComparison.Ordinal)
            && (wdLoadError != null || wdList?.Contracts is { Count: > 0 });

        var result = await AccountSvc.GetUsernameAsync(CancellationToken.None);
        // Cleared before the switch so that a failure also ends the loading state.
        loadingName = false;
        // An Ok result with a null username matches no case, leaving both fields empty and no
        // message.
        switch (result)
        {
            case UsernameResult.Ok { Username: not null } ok:
                currentUsername = ok.Username;
                username = ok.Username;
                break;
            case UsernameResult.Failure failure:
                nameMsg = L.Error(failure.Code, failure.Message);
                nameOk = false;
                break;
        }
    }

    protected override async Task OnAfterRenderAsync(bool firstRender)
    {
        // Runs after every render but acts once per request, because the flag is cleared before
        // the script call.
        if (!wdScrollPending)
            return;
        wdScrollPending = false;
        // Calls the page's JavaScript scroll helper with the element id recesso.
        await JS.InvokeVoidAsync("melrano.scrollToId", "recesso");
    }

    public void Dispose()
    {
        Activation.Activated -= OnAppActivated;
        Nicknames.Changed -= OnNicknamesChanged;
    }

    private void OnNicknamesChanged()
    {
        // The event can arrive outside the renderer's context, so the update is marshalled with
        // InvokeAsync; the returned task is discarded.
        _ = InvokeAsync(() =>
        {
            rooms = Nicknames.Rooms();
            StateHasChanged();
        });
    }

    private void OnAppActivated()
    {
        _ = InvokeAsync(async () =>
        {
            // Activations are ignored unless a card update page was opened and its deadline is
            // still set.
            if (cardPageOpenUntil is not DateTime until)
                return;
            // Clearing an expired deadline makes later activations return at once.
            if (DateTime.UtcNow >= until)
            {
                cardPageOpenUntil = null;
                return;
            }

            // The card is captured before reloading. A change is reported only when the reloaded
            // summary has a card different from it. A failed reload or null card leaves the
            // deadline armed, so the next activation tries again.
            var before = summary?.Card;
            await LoadSummary();
            await LoadReceipts();
            if (summary?.Card is { } after && after != before)
            {
                cardPageOpenUntil = null;
                cardMessage = L["account.payments.card_changed"];
            }
            StateHasChanged();
        });
    }

    /// <summary>
    /// Upper-cases only the first character with invariant rules, e.g. "abc" gives "Abc"; null or
    /// empty gives "".
    /// </summary>
    private static string BrandName(string? brand)
        => string.IsNullOrEmpty(brand) ? "" : char.ToUpperInvariant(brand[0]) + brand.Substring(1);

    private async Task LoadSummary()
    {
        // Any non-Ok result sets summary to null, replacing a previously loaded one; only
        // successful summaries are forwarded to NoteBillingSummary.
        summary = await Billing.GetSummaryAsync(CancellationToken.None) is BillingSummaryResult.Ok ok ? ok.Summary : null;
        if (summary != null)
            Entitlements.NoteBillingSummary(summary);
    }

    /// <summary>
    /// Codes outside SalesArea are shown as given, without a localization lookup.
    /// </summary>
    private string CountryName(string country)
        => SalesArea.Contains(country) ? L["country." + country] : country;

    private void OpenProfile()
    {
        profileMessage = null;
        profileOpen = true;
    }

    private void ProfileSaved(BillingProfile saved)
    {
        profileOpen = false;
        // A with-expression replaces only Profile; with no summary loaded it starts from
        // BillingSummary.None so the saved profile still appears, and the result is forwarded to
        // Entitlements.
        summary = (summary ?? MelraNo.Cloud.Subscriptions.BillingSummary.None) with { Profile = saved };
        profileMessage = L["account.billing_profile.saved"];
        Entitlements.NoteBillingSummary(summary);
    }

    private async Task LoadReceipts()
    {
        // As with the summary, any non-Ok result leaves receipts null.
        receipts = await Billing.GetReceiptsAsync(CancellationToken.None) is ReceiptsResult.Ok ok ? ok.Receipts : null;
    }

    /// <summary>
    /// Status codes outside the known set are shown raw.
    /// </summary>
    private string ReceiptStatus(string status) => status switch
    {
        "paid" => L["account.receipts.status.paid"],
        "refunded" => L["account.receipts.status.refunded"],
        "partially_refunded" => L["account.receipts.status.partially_refunded"],
        "open" => L["account.receipts.status.open"],
        "void" => L["account.receipts.status.void"],
        "uncollectible" => L["account.receipts.status.uncollectible"],
        _ => status,
    };

    private static string Money(long cents, string currency)
    {
        // Divides as decimal and prints two decimals with invariant culture: 1999 eur gives
        // "€19.99", 500 usd gives "5.00 USD". The eur match ignores case.
        var amount = (cents / 100m).ToString("0.00", CultureInfo.InvariantCulture);
        return string.Equals(currency, "eur", StringComparison.OrdinalIgnoreCase)
            ? "€" + amount
            : amount + " " + currency.ToUpperInvariant();
    }

    private void OpenReceipt(string url)
    {
        // A refused link shows the generic refusal with code unsafe_url; an opened one clears the
        // message.
        receiptMessage = ExternalLink.TryOpen(Nav, url) ? null : string.Format(L["plans.refused.generic"], "unsafe_url");
    }

    private async Task StartCardUpdate()
    {
        // Ignores repeated clicks; the finally block clears cardBusy on every exit, including the
        // early return below.
        if (cardBusy)
            return;
        cardBusy = true;
        cardMessage = null;
        try
        {
            switch (await Billing.StartCardUpdateAsync(CancellationToken.None))
            {
                case CheckoutResult.Ok ok:
                    // A refused URL returns before ExpectChange and before arming the deadline, so
                    // activations will not reload anything.
                    if (!ExternalLink.TryOpen(Nav, ok.Url))
                    {
                        cardMessage = string.Format(L["plans.refused.generic"], "unsafe_url");
                        return;
                    }
                    cardMessage = L["account.payments.card_opened"];
                    Entitlements.ExpectChange();
                    // The watch window is PaymentWaitStore.OpenFor long from now, checked by
                    // OnAppActivated.
                    cardPageOpenUntil = DateTime.UtcNow + PaymentWaitStore.OpenFor;
                    break;
                // The specific refusal codes must stay above the general Refused case, which would
                // otherwise match first.
                case CheckoutResult.Refused { Code: "no_customer" }:
                    cardMessage = L["account.payments.none"];
                    break;
                case CheckoutResult.Refused { Code: "billing_not_configured" }:
                    cardMessage = L["plans.refused.billing_not_configured"];
                    break;
                case CheckoutResult.Refused refused:
                    cardMessage = string.Format(L["plans.refused.generic"], refused.Code);
                    break;
                case CheckoutResult.Failure:
                    cardMessage = L["plans.error.network"];
                    break;
            }
        }
        finally
        {
            cardBusy = false;
        }
    }

    private async Task ForceSync()
    {
        syncing = true;
        syncMsg = null;
        var result = await SyncCoordinator.ForceSyncAsync(CancellationToken.None);
        syncing = false;
        (syncOk, syncMsg) = Describe(result);
    }

    /// <summary>
    /// The push outcome is judged first; only a successful push looks at the pull result.
    /// </summary>
    private (bool Ok, string Message) Describe(SyncCycleResult r) => r.Push switch
    {
        SyncRunResult.NoSession => (false, L["account.msg.no_session"]),
        SyncRunResult.DeviceNotActive => (false, L["account.msg.device_not_active"]),
        SyncRunResult.Failure failure => (false, L.Error(failure.Code, failure.Message)),
        SyncRunResult.Ok push => DescribePulled(push, r.Pull),
        _ => (false, L["account.msg.unknown"]),
    };

    /// <summary>
    /// A successful pull adds a pull sentence to the push sentence; zero contexts on either side
    /// picks the nothing_to_send or no_pull text. A failed pull marks the whole run failed but
    /// still reports the pushed counters. Any other pull variant counts as success and describes
    /// the push alone.
    /// </summary>
    private (bool Ok, string Message) DescribePulled(SyncRunResult.Ok push, SyncRunResult pull)
    {
        switch (pull)
        {
            case SyncRunResult.Ok pulled:
                return (true,
                    (push.Contexts == 0 ? L["account.msg.nothing_to_send"] : string.Format(L["account.msg.sent"], push.Counters, push.Contexts))
                    + (pulled.Contexts == 0 ? L["account.msg.no_pull"] : string.Format(L["account.msg.pulled"], pulled.Counters)));
            case SyncRunResult.Failure failure:
                return (false, string.Format(L["account.msg.pull_failed"], push.Counters, L.Error(failure.Code, failure.Message)));
            default:
                return (true, push.Contexts == 0
                    ? L["account.msg.already_synced"]
                    : string.Format(L["account.msg.sent"], push.Counters, push.Contexts) + ".");
        }
    }

    private bool FormatOk => AuthValidation.ValidateUsername(username).Ok;

    /// <summary>
    /// The trimmed text must differ, ignoring case, from the current name: "Bob " against "bob"
    /// cannot be saved.
    /// </summary>
    private bool CanSave => FormatOk && !string.Equals(username.Trim(), currentUsername, StringComparison.OrdinalIgnoreCase);

    /// <summary>
    /// A live validation error on non-empty text takes precedence over the stored save message; an
    /// empty box shows the stored message.
    /// </summary>
    private (string? Message, bool Ok) Feedback()
    {
        if (!string.IsNullOrEmpty(username))
        {
            var validation = AuthValidation.ValidateUsername(username);
            if (!validation.Ok)
                return (L.Error(validation.ErrorCode, ""), false);
        }
        return (nameMsg, nameOk);
    }

    private void ClearSaveMsg() => nameMsg = null;

    private async Task SaveUsername()
    {
        // Validation is repeated so a click on invalid input still shows why; an unchanged name
        // returns silently.
        var validation = AuthValidation.ValidateUsername(username);
        if (!validation.Ok)
        {
            nameMsg = L.Error(validation.ErrorCode, "");
            nameOk = false;
            return;
        }
        if (!CanSave)
            return;

        busyName = true;
        nameMsg = null;
        var result = await AccountSvc.ClaimUsernameAsync(username, CancellationToken.None);
        busyName = false;
        switch (result)
        {
            case ClaimResult.Ok:
                // The stored name becomes the trimmed lowercase input, not a value read back from
                // the server, and the box is set to match.
                currentUsername = username.Trim().ToLowerInvariant();
                username = currentUsername;
                nameMsg = L["account.msg.username_updated"];
                nameOk = true;
                break;
            case ClaimResult.Taken:
                nameMsg = L["account.msg.username_taken"];
                nameOk = false;
                break;
            case ClaimResult.Failure failure:
                nameMsg = L.Error(failure.Code, failure.Message);
                nameOk = false;
                break;
        }
    }

    private void StartEmailChange()
    {
        // Opens the address prompt with an empty field; codes and confirmation flags are reset
        // later, when the request succeeds.
        emailStep = EmailStep.AskAddress;
        newEmail = "";
        emailMsg = null;
    }

    private void CancelEmailChange()
    {
        emailStep = EmailStep.Idle;
        codeOld = codeNew = "";
        oldConfirmed = newConfirmed = false;
        emailMsg = null;
    }

    private async Task RequestEmailChange()
    {
        if (busyEmail)
            return;
        busyEmail = true;
        emailMsg = null;
        // The current address is saved before the request, since the old-address code is confirmed
        // against it later.
        oldEmail = Auth.Current?.Email ?? "";
        // The trimmed address is both sent and kept as pendingEmail.
        var target = newEmail.Trim();
        var result = await Auth.ChangeEmailAsync(target, CancellationToken.None);
        busyEmail = false;
        // Any result that is not a Failure is treated as accepted.
        if (result is CloudResult.Failure failure)
        {
            (emailOk, emailMsg) = (false, L.Error(failure.Code, failure.Message));
            return;
        }

        pendingEmail = target;
        oldConfirmed = newConfirmed = false;
        codeOld = codeNew = "";
        emailStep = EmailStep.AskCodes;
        (emailOk, emailMsg) = (true, L["account.email.codes_sent"]);
    }

    private async Task ConfirmCode(bool fromOld)
    {
        if (busyEmail)
            return;
        busyEmail = true;
        emailMsg = null;
        // The address paired with the code depends on which box was confirmed.
        var address = fromOld ? oldEmail : pendingEmail;
        var code = fromOld ? codeOld : codeNew;
        var result = await Auth.ConfirmEmailChangeAsync(address, code, CancellationToken.None);
        busyEmail = false;
        if (result is CloudResult.Failure failure)
        {
            (emailOk, emailMsg) = (false, L.Error(failure.Code, failure.Message));
            return;
        }

        if (fromOld)
            oldConfirmed = true;
        else
            newConfirmed = true;

        // Completion is decided by the account email now equalling pendingEmail ignoring case, not
        // by both flags, so the flow ends as soon as the address has switched.
        if (string.Equals(Auth.Current?.Email, pendingEmail, StringComparison.OrdinalIgnoreCase))
        {
            emailStep = EmailStep.Idle;
            (emailOk, emailMsg) = (true, L["account.email.done"]);
        }
        else
        {
            (emailOk, emailMsg) = (true, L["account.email.one_left"]);
        }
    }

    private void GoPlans() => Nav.NavigateTo("piani");

    private string AppCardBorder()
    {
        if (!sub.Known)
            return "";
        // Green border when the tracker is enabled, bordeaux otherwise.
        return sub.Entitlement.TrackerEnabled ? "border-color:var(--green)" : "border-color:var(--bordeaux)";
    }

    /// <summary>
    /// False when the snapshot has no state.
    /// </summary>
    private bool InTrial => sub.State?.App.Status == SubscriptionStatus.Trial;

    private string StatusLabel(SubscriptionStatus? status) => status switch
    {
        SubscriptionStatus.Active => L["account.sub.status.active"],
        SubscriptionStatus.Trial => L["account.sub.status.trial"],
        SubscriptionStatus.PastDue => L["account.sub.status.past_due"],
        SubscriptionStatus.Canceled => L["account.sub.status.canceled"],
        _ => "-",
    };

    /// <summary>
    /// An integer ceiling is printed after the NL prefix, e.g. 50 gives "NL50"; no ceiling shows
    /// the localized text.
    /// </summary>
    private string CeilingLabel()
        => sub.Entitlement.AiStakeCeilingCents is int ceiling
            ? "NL" + ceiling.ToString(CultureInfo.InvariantCulture)
            : L["account.sub.ai.no_ceiling"];

    /// <summary>
    /// Converted to local time before formatting day/month/year; a null date gives null.
    /// </summary>
    private string? Renewal(DateTime? expiresAtUtc)
        => expiresAtUtc?.ToLocalTime().ToString("dd/MM/yyyy", CultureInfo.InvariantCulture);

    private bool DelCanConfirm => !string.IsNullOrEmpty(delPassword);

    /// <summary>
    /// The first contract whose kind is registration, or null when the list is missing or has none.
    /// </summary>
    private WithdrawalContract? RegistrationStillOpen
        => wdList?.Contracts.FirstOrDefault(c => c.Kind == "registration");

    private void OpenDelete()
    {
        // While a registration contract is still withdrawable, deleting opens its withdrawal form
        // instead and scrolls to it.
        if (RegistrationStillOpen is { } registration)
        {
            OpenWithdrawal(registration);
            wdFromDelete = true;
            wdScrollPending = true;
            return;
        }
        delOpen = true;
        delMsg = null;
        delPassword = "";
    }

    private void CloseDelete()
    {
        delOpen = false;
        delMsg = null;
        delPassword = "";
    }

    private void ClearDelMsg() => delMsg = null;

    private string LocalDataHint
    {
        get
        {
            // Placeholders stand in for the user id and username when either is missing, so the
            // hint always shows two lines.
            var accountDir = Path.Combine(AppPaths.ResolveDataDirectory(Env), "accounts", Auth.Current?.UserId ?? "<account>");
            var analysisDir = Path.Combine(
                Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
                "IxteTro", "IAHistoryAnalysis",
                string.IsNullOrWhiteSpace(currentUsername) ? "<username>" : currentUsername);
            return accountDir + Environment.NewLine + analysisDir;
        }
    }

    private async Task ConfirmDelete()
    {
        delBusy = true;
        delMsg = null;
        // The password is cleared right after the call whatever the result; only Accepted closes
        // the dialog.
        var result = await AccountDeletion.DeleteAsync(delPassword, CancellationToken.None);
        delPassword = "";
        delBusy = false;
        switch (result)
        {
            case AccountDeletionResult.Accepted:
                delOpen = false;
                break;
            case AccountDeletionResult.IdentityProofRequired:
                delMsg = L["account.delete.err_proof"];
                break;
            // The wrong_password case must precede the general Failure case.
            case AccountDeletionResult.Failure { Code: "wrong_password" }:
                delMsg = L["account.delete.err_password"];
                break;
            case AccountDeletionResult.Failure failure:
                delMsg = L.Error(failure.Code, failure.Message);
                break;
        }
    }

    /// <summary>
    /// Whether a name is needed depends only on the selected contract's kind, via
    /// WithdrawalWindow.NameRequired.
    /// </summary>
    private bool WdNameRequired => wdSelected is { } selected && WithdrawalWindow.NameRequired(selected.Kind);

    /// <summary>
    /// The name counts only after CleanName, and a password is needed only when the contract
    /// requires proof. With nothing selected this is true, so ConfirmWithdrawal guards separately.
    /// </summary>
    private bool WdCanConfirm
        => (!WdNameRequired || WithdrawalMailComposer.CleanName(wdName).Length > 0)
           && (wdSelected is null || !wdSelected.ProofRequired || wdPassword.Length > 0);

    private async Task LoadWithdrawals()
    {
        wdLoading = true;
        try
        {
            switch (await Withdrawal.ListAsync(CancellationToken.None))
            {
                case WithdrawalListResult.Ok ok:
                    wdList = ok.List;
                    wdLoadError = null;
                    break;
                case WithdrawalListResult.Refused refused:
                    wdList = null;
                    wdLoadError = string.Format(L["account.withdrawal.load_failed"], refused.Code);
                    break;
                case WithdrawalListResult.Failure failure:
                    wdList = null;
                    wdLoadError = string.Format(L["account.withdrawal.load_failed"], failure.Code);
                    break;
            }
        }
        finally
        {
            wdLoading = false;
        }
    }

    private void OpenWithdrawal(WithdrawalContract contract)
    {
        wdSelected = contract;
        wdFromDelete = false;
        wdPassword = "";
        // The name is prefilled from the billing profile only when both first and last names are
        // non-empty.
        wdName = summary?.Profile is { FirstName: { Length: > 0 } first, LastName: { Length: > 0 } last }
            ? BillingName.Full(first, last)
            : "";
        // Clears both messages here, while CloseWithdrawal leaves wdNotice, so a notice survives
        // closing the form.
        wdMsg = wdNotice = null;
    }

    private void CloseWithdrawal()
    {
        wdSelected = null;
        wdFromDelete = false;
        wdName = wdPassword = "";
        wdMsg = null;
    }

    private void CloseOutcome() => wdOutcome = null;

    private void ClearWdMsg() => wdMsg = null;

    private async Task ConfirmWithdrawal()
    {
        // Ignores clicks while busy or with no contract selected.
        if (wdBusy || wdSelected is not { } contract)
            return;

        wdBusy = true;
        wdMsg = null;
        WithdrawalSubmitResult result;
        try
        {
            // The finally block clears the password and busy flag even if SubmitAsync throws.
            result = await Withdrawal.SubmitAsync(contract, wdName, wdPassword, CancellationToken.None);
        }
        finally
        {
            wdPassword = "";
            wdBusy = false;
        }

        switch (result)
        {
            // An account_closing effect only closes the form: no outcome is shown and nothing is
            // reloaded.
            case WithdrawalSubmitResult.Ok { Effect: "account_closing" }:
                wdSelected = null;
                break;
            case WithdrawalSubmitResult.Ok ok:
                // The outcome keeps the contract and the list's email before the list is reloaded
                // below.
                wdOutcome = new WithdrawalOutcome(contract, ok, wdList?.Email);
                wdSelected = null;
                wdName = "";
                // Only these two effects refresh entitlements, summary and receipts; the contract
                // list is reloaded for every Ok result.
                if (ok.Effect is "subscription_closed" or "plan_reverted")
                {
                    Entitlements.ExpectChange();
                    sub = await Entitlements.GetAsync(true, CancellationToken.None);
                    await LoadSummary();
                    await LoadReceipts();
                }
                await LoadWithdrawals();
                break;
            case WithdrawalSubmitResult.IdentityProofRequired:
                wdMsg = L["account.delete.err_proof"];
                break;
            case WithdrawalSubmitResult.Failure { Code: "wrong_password" }:
                wdMsg = L["account.delete.err_password"];
                break;
            // Both a failure and a refusal with name_required show the same name message.
            case WithdrawalSubmitResult.Failure { Code: "name_required" }:
            case WithdrawalSubmitResult.Refused { Code: "name_required" }:
                wdMsg = L["account.withdrawal.err.name"];
                break;
            case WithdrawalSubmitResult.Failure { Code: "password_required" }:
                wdMsg = L["account.withdrawal.err.password"];
                break;
            case WithdrawalSubmitResult.Failure failure:
                wdMsg = L.Error(failure.Code, failure.Message);
                break;
            // A contract no longer withdrawable closes the form, shows its notice outside the form
            // and reloads the list.
            case WithdrawalSubmitResult.Refused { Code: "not_withdrawable" }:
                wdSelected = null;
                wdName = "";
                wdNotice = L["account.withdrawal.err.not_withdrawable"];
                await LoadWithdrawals();
                break;
            case WithdrawalSubmitResult.Refused { Code: "email_missing" }:
                wdMsg = L["account.withdrawal.err.email_missing"];
                break;
            case WithdrawalSubmitResult.Refused { Code: "withdrawal_unavailable" }:
                wdMsg = L["account.withdrawal.err.unavailable"];
                break;
            case WithdrawalSubmitResult.Refused { Code: "rate_limited" }:
                wdMsg = L["plans.refused.rate_limited"];
                break;
            case WithdrawalSubmitResult.Refused refused:
                wdMsg = string.Format(L["plans.refused.generic"], refused.Code);
                break;
        }
    }

    private string ContractLabel(WithdrawalContract c)
    {
        var label = c.Kind switch
        {
            "registration" => L["account.withdrawal.kind.registration"],
            "subscription" => L["account.withdrawal.kind.subscription"],
            "change" => L["account.withdrawal.kind.change"],
            "pack" => L["account.withdrawal.kind.pack"],
            _ => c.Kind,
        };
        // A positive amount is appended with Money, defaulting the currency to eur: kind pack with
        // 999 cents gives the pack label plus " · €9.99". A zero or null amount shows the label
        // alone.
        return c.AmountCents is long cents && cents > 0
            ? label + " · " + Money(cents, c.Currency ?? "eur")
            : label;
    }

    /// <summary>
    /// Formats the value as given, with no time zone conversion.
    /// </summary>
    private static string UtcDay(DateTime utc) => utc.ToString("dd/MM/yyyy", CultureInfo.InvariantCulture);

    private static (string Day, string Time) Local(DateTime utc)
    {
        // SpecifyKind marks the value as UTC so ToLocalTime converts it even when it arrives
        // unspecified.
        var local = DateTime.SpecifyKind(utc, DateTimeKind.Utc).ToLocalTime();
        return (local.ToString("dd/MM/yyyy", CultureInfo.InvariantCulture), local.ToString("HH:mm", CultureInfo.InvariantCulture));
    }

    private string OutcomeHeadline(WithdrawalOutcome o)
    {
        var (day, time) = Local(o.Result.SubmittedAtUtc);
        // A repeated submission shows only its day and time, without the contract label.
        return o.Result.AlreadySubmitted
            ? string.Format(L["account.withdrawal.done_already"], day, time)
            : string.Format(L["account.withdrawal.done"], day, time, ContractLabel(o.Contract));
    }

    /// <summary>
    /// The manual effect has change-specific text for change contracts and the pack text otherwise;
    /// unknown effects give null.
    /// </summary>
    private string? OutcomeEffect(WithdrawalOutcome o) => o.Result.Effect switch
    {
        "subscription_closed" => L["account.withdrawal.done.subscription_closed"],
        "credits_revoked" => L["account.withdrawal.done.pack"],
        "plan_reverted" => L["account.withdrawal.done.plan_reverted"],
        "pending" => L["account.withdrawal.done.pending"],
        "manual" => o.Contract.Kind == "change" ? L["account.withdrawal.done.change"] : L["account.withdrawal.done.pack"],
        _ => null,
    };

    /// <summary>
    /// Requires a current password, a new one of at least 8 characters that matches the
    /// confirmation and differs from the current one.
    /// </summary>
    private bool PwCanSave
        => !string.IsNullOrEmpty(pwCurrent) && pwNew.Length >= 8 && pwNew == pwConfirm && pwNew != pwCurrent;

    private void OpenPwForm()
    {
        pwOpen = true;
        pwCurrent = pwNew = pwConfirm = "";
        pwMsg = null;
    }

    private void ClosePwForm()
    {
        pwOpen = false;
        pwCurrent = pwNew = pwConfirm = "";
        pwMsg = null;
    }

    private void ClearPwMsg() => pwMsg = null;

    private async Task ChangePassword()
    {
        if (!PwCanSave)
        {
            (pwOk, pwMsg) = (false, pwNew != pwConfirm ? L["account.msg.pw_mismatch"] : L["account.msg.pw_invalid"]);
            return;
        }

        pwBusy = true;
        pwMsg = null;
        var result = await Auth.ChangePasswordAsync(pwCurrent, pwNew, CancellationToken.None);
        pwBusy = false;
        switch (result)
        {
            case CloudResult.Ok:
                // Only success closes the form and clears the fields; a failure keeps what the
                // user typed.
                pwOpen = false;
                pwCurrent = pwNew = pwConfirm = "";
                (pwOk, pwMsg) = (true, L["account.msg.pw_updated"]);
                break;
            case CloudResult.Failure failure:
                (pwOk, pwMsg) = (false, L.Error(failure.Code, failure.Message));
                break;
        }
    }

    /// <summary>
    /// What the outcome panel shows after a submission: the contract, the server's Ok result and
    /// the email address from the withdrawal list.
    /// </summary>
    private sealed record WithdrawalOutcome(WithdrawalContract Contract, WithdrawalSubmitResult.Ok Result, string? Email);

    /// <summary>
    /// Steps of the email change flow, driven by StartEmailChange, RequestEmailChange, ConfirmCode
    /// and CancelEmailChange.
    /// </summary>
    private enum EmailStep
    {
        Idle,
        AskAddress,
        AskCodes,
    }
}
