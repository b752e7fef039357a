/*
 * Renders the AI page with two tabs. The analysis tab shows a chat made of pending recovered
 * hands, the shared conversation history and at most one active request, with a composer below it;
 * the coaching tab shows only placeholder text. The analyze and create-prompt actions turn the
 * typed text into a request, clear the composer and keep that request active until its view
 * reports it has finished. After startup, a background loop asks the recovery service to deliver
 * queued analyses and refreshes the pending list. After each render, JavaScript helpers bind
 * auto-grow to the textarea and scroll to the last bubble. Dispose unsubscribes from the
 * conversation and cancels the loop.
 */
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;
using Microsoft.AspNetCore.Components.Web;
using Microsoft.JSInterop;
using MelraNo.Cloud.Auth;
using MelraNo.Core.Ai;
using MelraNo.Core.Configuration;
using MelraNo.Core.Localization;
using MelraNo.Core.Parsing;
using MelraNo.Ui.Components;
using MelraNo.Ui.Services;
using static MelraNo.Core.Ai.AiInputKind;
using static MelraNo.Ui.Services.AiRequestKind;
using static MelraNo.Ui.Services.PendingAnalysisRecovery;

namespace MelraNo.Ui.Pages;

/// <summary>
/// Area IA: <b>Analisi</b> (attiva) e <b>Coaching</b> (segnaposto).
/// La cronologia vive in <see cref="AiConversation"/>.
/// </summary>
[Route("/coaching")]
public class Coaching : ComponentBase, IDisposable
{
    [Inject] private ILocalizer L { get; set; } = null!;
    [Inject] private IJSRuntime JS { get; set; } = null!;
    [Inject] private HandParserRegistry Parsers { get; set; } = null!;
    [Inject] private TrialCounter Trial { get; set; } = null!;
    [Inject] private AppEnvironment Env { get; set; }
    [Inject] private AuthService Auth { get; set; } = null!;
    [Inject] private PendingAnalysisRecovery Recovery { get; set; } = null!;
    [Inject] private AiConversation Conversation { get; set; } = null!;

    private IaArea area = IaArea.Analisi;
    private string input = "";
    private const int ComposerMaxPx = 220;
    /// <summary>
    /// The single in-flight request: while it is non-null, AnalyzeButton is busy, the result view
    /// is rendered and it counts as one extra chat item for scrolling.
    /// </summary>
    private AiRequest? activeRequest;
    /// <summary>
    /// True once autoGrow has been attached to the textarea that is currently rendered; it is reset
    /// when the coaching tab removes the textarea, so returning to analysis binds the new element.
    /// </summary>
    private bool composerBound;
    /// <summary>
    /// Starts at -1 so the first render always counts as growing: with 0 items and no active
    /// request, 0 != -1 triggers an initial scroll.
    /// </summary>
    private int renderedItems = -1;
    /// <summary>
    /// pendingCount and pendingHands are written only by the background recovery loop and then
    /// shown through InvokeAsync.
    /// </summary>
    private int pendingCount;
    private IReadOnlyList<PendingAnalysisRecovery.PendingHand> pendingHands = [];
    private CancellationTokenSource? recoveryCts;
    /// <summary>
    /// Set by OnActiveShown and consumed by the next OnAfterRenderAsync.
    /// </summary>
    private bool scrollOnNextRender;
    /// <summary>
    /// Null until the first RemainingAsync call completes.
    /// </summary>
    private int? trialLeft;

    private enum IaArea
    {
        Analisi,
        Coaching,
    }

    /// <summary>«Crea prompt»: sempre visibile nell'ambiente predefinito, altrove solo agli admin.</summary>
    private bool PromptToolVisible => Env == AppEnvironment.Development || Auth.Current?.IsAdmin == true;
    private bool Empty => string.IsNullOrWhiteSpace(input);

    protected override void BuildRenderTree(RenderTreeBuilder builder)
    {
        builder.OpenElement(0, "div");
        builder.AddAttribute(1, "class", "page-head");
        builder.OpenElement(2, "h1");
        builder.AddContent(3, L["ia.title"]);
        builder.CloseElement();
        builder.AddMarkupContent(4, "\r\n    ");
        builder.OpenElement(5, "div");
        builder.AddAttribute(6, "class", "ia-head-actions");
        builder.OpenElement(7, "button");
        builder.AddAttribute(8, "class", "btn " + (area == IaArea.Analisi ? "tab-on" : ""));
        builder.AddAttribute(9, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => { area = IaArea.Analisi; }));
        builder.AddContent(10, L["ia.tab.analysis"]);
        builder.CloseElement();
        builder.AddMarkupContent(11, "\r\n        ");
        builder.OpenElement(12, "button");
        builder.AddAttribute(13, "class", "btn " + (area == IaArea.Coaching ? "tab-on" : ""));
        builder.AddAttribute(14, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => { area = IaArea.Coaching; }));
        builder.AddContent(15, L["ia.tab.coaching"]);
        builder.CloseElement();
        builder.CloseElement();
        builder.CloseElement();

        // The placeholder is cast to MarkupString, so its localized text is inserted as HTML. The
        // early return leaves out both the chat and the composer, so no textarea exists on this
        // tab.
        if (area != IaArea.Analisi)
        {
            builder.OpenElement(65, "p");
            builder.AddAttribute(66, "class", "muted");
            builder.AddContent(67, (MarkupString)L["ia.coaching_placeholder"]);
            builder.CloseElement();
            return;
        }

        builder.OpenElement(16, "div");
        builder.AddAttribute(17, "class", "ia-chat");
        builder.AddAttribute(18, "id", "iaChat");
        // The count note uses the singular key for exactly one item and formats the count
        // otherwise. A panel is rendered only for entries whose Hand is non-null, so there can be
        // fewer panels than pendingCount.
        if (pendingCount > 0)
        {
            builder.OpenElement(19, "div");
            builder.AddAttribute(20, "class", "ia-pending-note");
            builder.AddMarkupContent(21, "<span class=\"ia-pending-dot\"></span>\r\n                ");
            builder.OpenElement(22, "span");
            builder.AddContent(23, pendingCount == 1 ? L["ia.pending.one"] : string.Format(L["ia.pending.many"], pendingCount));
            builder.CloseElement();
            builder.CloseElement();
            foreach (var pending in pendingHands)
            {
                if (pending.Hand is { } hand)
                {
                    builder.OpenComponent<HandOnlyPanel>(24);
                    builder.AddComponentParameter(25, "Hand", hand);
                    builder.AddComponentParameter(26, "Meta", L["ia.pending.waiting"]);
                    builder.CloseComponent();
                }
            }
        }
        foreach (var interaction in Conversation.Items)
        {
            builder.OpenComponent<AnalysisItemView>(27);
            builder.AddComponentParameter(28, "Interaction", interaction);
            builder.CloseComponent();
        }
        // The active request is rendered after the history so it appears last. OnFinished clears
        // it, and OnShown asks for a scroll once the result is visible.
        if (activeRequest is not null)
        {
            builder.OpenComponent<AnalysisResultView>(29);
            builder.AddComponentParameter(30, "Request", activeRequest);
            builder.AddComponentParameter(31, "OnFinished", EventCallback.Factory.Create(this, ClearActive));
            builder.AddComponentParameter(32, "OnShown", EventCallback.Factory.Create(this, OnActiveShown));
            builder.CloseComponent();
        }
        // The empty hint appears only when there is no history, no active request and nothing
        // pending.
        if (Conversation.Items.Count == 0 && activeRequest is null && pendingCount == 0)
        {
            builder.OpenElement(33, "p");
            builder.AddAttribute(34, "class", "muted");
            builder.AddContent(35, L["ia.empty"]);
            builder.CloseElement();
        }
        builder.CloseElement();

        builder.OpenElement(36, "div");
        builder.AddAttribute(37, "class", "ia-composer");
        builder.AddAttribute(38, "id", "tut-ia-composer");
        builder.OpenElement(39, "textarea");
        builder.AddAttribute(40, "id", "iaComposer");
        builder.AddAttribute(41, "class", "ia-composer-area");
        builder.AddAttribute(42, "rows", "2");
        builder.AddAttribute(43, "placeholder", L["ia.input.placeholder"]);
        // This is a manual two-way bind: the binder updates input on every keystroke, and
        // SetUpdatesAttributeName marks value as driven by that event so re-renders do not
        // overwrite what the user is typing.
        builder.AddAttribute(44, "value", BindConverter.FormatValue(input));
        builder.AddAttribute(45, "oninput", EventCallback.Factory.CreateBinder(this, value => input = value, input));
        builder.SetUpdatesAttributeName("value");
        builder.CloseElement();
        builder.AddMarkupContent(46, "\r\n        ");
        builder.OpenElement(47, "div");
        builder.AddAttribute(48, "class", "ia-composer-bar");
        // AnalyzeButton is passed as ChildContent of PaidAction. It is disabled while the input is
        // blank or whitespace, and busy while a request is active.
        builder.OpenComponent<PaidAction>(49);
        builder.AddAttribute(50, "ChildContent", (RenderFragment)(child =>
        {
            child.OpenComponent<AnalyzeButton>(51);
            child.AddComponentParameter(52, "AnchorId", "tut-ia-analyze");
            child.AddComponentParameter(53, "TrialRemaining", trialLeft);
            child.AddComponentParameter(54, "Disabled", Empty);
            child.AddComponentParameter(55, "Busy", activeRequest is not null);
            child.AddComponentParameter(56, "OnAnalyze", EventCallback.Factory.Create(this, AnalyzeAsync));
            child.CloseComponent();
        }));
        builder.CloseComponent();
        if (PromptToolVisible)
        {
            builder.OpenElement(57, "button");
            builder.AddAttribute(58, "class", "btn");
            builder.AddAttribute(59, "disabled", Empty);
            builder.AddAttribute(60, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, CreatePrompt));
            builder.AddContent(61, "Crea prompt");
            builder.CloseElement();
        }
        builder.AddMarkupContent(62, "<div class=\"ia-composer-fill\"></div>\r\n            ");
        builder.OpenComponent<CreditRing>(63);
        builder.AddComponentParameter(64, "AnchorId", "tut-ia-credits");
        builder.CloseComponent();
        builder.CloseElement();
        builder.CloseElement();
    }

    /// <summary>
    /// Paired with the unsubscribe in Dispose. Conversation changes from elsewhere re-render this
    /// page.
    /// </summary>
    protected override void OnInitialized() => Conversation.Changed += OnConversationChanged;

    /// <summary>
    /// The trial count is awaited before the first render completes. Recovery then starts
    /// fire-and-forget on the thread pool, so initialization does not wait for it, and it stops
    /// when Dispose cancels recoveryCts.
    /// </summary>
    protected override async Task OnInitializedAsync()
    {
        await RefreshTrialAsync();

        recoveryCts = new CancellationTokenSource();
        _ = Task.Run(() => RecoverPendingAsync(recoveryCts.Token));
    }

    /// <summary>
    /// Campiona il recupero finché la coda non si svuota o non scade la finestra, aggiornando la
    /// vista solo quando cambia qualcosa.
    /// </summary>
    private async Task RecoverPendingAsync(CancellationToken ct)
    {
        // The polling window is fixed once from RetryWindow, which is statically imported from
        // PendingAnalysisRecovery.
        var deadline = DateTimeOffset.Now + RetryWindow;
        try
        {
            while (!ct.IsCancellationRequested)
            {
                var delivered = await Recovery.RunAsync(ct);
                var left = Recovery.PendingCount;

                // The view is refreshed only when something was delivered or the count moved. For
                // example, pendingCount 0 and left 2 triggers a refresh, while 0 delivered with 0
                // left and 0 shown does not.
                if (delivered > 0 || left != pendingCount)
                {
                    pendingCount = left;
                    // PendingWithHands is queried only while something is still queued.
                    pendingHands = left == 0 ? [] : Recovery.PendingWithHands();
                    // InvokeAsync is needed because this loop runs off the renderer's
                    // synchronization context.
                    await InvokeAsync(StateHasChanged);
                }

                // The loop ends when the queue is empty or the window has expired; hands that are
                // still pending remain on screen.
                if (left == 0 || DateTimeOffset.Now >= deadline)
                    return;
                // If cancelled, Delay throws OperationCanceledException, which the catch below
                // absorbs so the loop ends quietly.
                await Task.Delay(RetryInterval, ct);
            }
        }
        catch (OperationCanceledException)
        {
        }
    }

    /// <summary>
    /// The task is discarded because the event is synchronous, and InvokeAsync lets the event be
    /// raised from any thread.
    /// </summary>
    private void OnConversationChanged() => _ = InvokeAsync(StateHasChanged);

    protected override async Task OnAfterRenderAsync(bool firstRender)
    {
        // Abilita l'autoridimensionamento solo quando il composer esiste: sulla scheda Coaching
        // (nessun textarea) associarlo a un elemento assente lascerebbe lo stato impigliato.
        if (area != IaArea.Analisi)
        {
            composerBound = false;
            return;
        }

        if (!composerBound)
        {
            composerBound = true;
            await JS.InvokeVoidAsync("melrano.autoGrow", "iaComposer", ComposerMaxPx);
        }

        // Scrolling happens when the item count changed and nothing is active. With an active
        // request, the scroll waits for OnActiveShown: 3 items plus a new request gives 4, which
        // is growing but does not scroll until scrollOnNextRender is set.
        var count = Conversation.Items.Count + (activeRequest is null ? 0 : 1);
        bool growing = count != renderedItems;
        if (growing)
            renderedItems = count;

        if ((growing && activeRequest is null) || scrollOnNextRender)
        {
            scrollOnNextRender = false;
            await JS.InvokeVoidAsync("melrano.scrollToLast", "iaChat");
        }
    }

    /// <summary>
    /// Il risultato attivo è comparso: al prossimo render la vista scorre all'ultima bolla.
    /// </summary>
    private void OnActiveShown()
    {
        // StateHasChanged forces the render whose after-render step reads this flag.
        scrollOnNextRender = true;
        StateHasChanged();
    }

    private async Task RefreshTrialAsync() => trialLeft = await Trial.RemainingAsync();

    // ------------------------------------------------------------------ azioni

    private async Task AnalyzeAsync()
    {
        // A null request leaves the input and the page state untouched. Otherwise the request
        // becomes active, the composer is emptied, and the trial counter is read again.
        var request = BuildRequest(promptOnly: false);
        if (request is null)
            return;
        activeRequest = request;
        await ClearInputAsync();
        await RefreshTrialAsync();
    }

    private async Task CreatePrompt()
    {
        // Same path as AnalyzeAsync, but with promptOnly set and no trial refresh.
        var request = BuildRequest(promptOnly: true);
        if (request is null)
            return;
        activeRequest = request;
        await ClearInputAsync();
    }

    /// <summary>
    /// Classifica il testo e costruisce la richiesta; <c>null</c> se non è processabile (il chiamante
    /// non altera lo stato).
    /// </summary>
    private AiRequest? BuildRequest(bool promptOnly)
    {
        // raw records whether any registered parser recognizes the text, and numeric holds a hand
        // id found inside it. A HandId classification uses that extracted id, or falls back to the
        // whole trimmed input. Raw sends the full text with a localized label as its display
        // title. Every other kind yields null.
        var content = input;
        var raw = Parsers.RecognizeText(content) is not null;
        var numeric = Parsers.HandIdInFragment(content);

        return AiInputClassifier.Classify(content, raw, numeric) switch
        {
            AiInputKind.HandId when numeric is not null => new AiRequest("id " + numeric, AiRequestKind.HandId, numeric, promptOnly: promptOnly),
            AiInputKind.HandId => new AiRequest("id " + content.Trim(), AiRequestKind.HandId, content.Trim(), promptOnly: promptOnly),
            Raw => new AiRequest(L["ia.input.pasted"], RawHand, content, promptOnly: promptOnly),
            _ => null,
        };
    }

    private async Task ClearInputAsync()
    {
        input = "";
        // After input is cleared, resetGrow shrinks the textarea back from any height it grew to.
        await JS.InvokeVoidAsync("melrano.resetGrow", "iaComposer");
    }

    private async Task ClearActive()
    {
        // Clearing the request frees the analyze button and lets the next render scroll. The trial
        // count is then refreshed for the button.
        activeRequest = null;
        await RefreshTrialAsync();
    }

    public void Dispose()
    {
        // Unsubscribing stops conversation events from re-rendering a disposed component.
        // Cancelling ends the recovery loop at its next await or loop check.
        Conversation.Changed -= OnConversationChanged;
        recoveryCts?.Cancel();
        recoveryCts?.Dispose();
    }
}
