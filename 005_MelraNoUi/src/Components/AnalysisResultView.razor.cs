/*
 * Runs one AI hand-analysis request through several checks before any call is made: server
 * reachability, plan entitlement and a credit pre-check, then the stored hand-sharing consent.
 * OnParametersSetAsync runs these checks whenever a new Request object arrives. Proceed then
 * builds the analysis input and starts either a paid analysis or a prompt-only preview in the
 * background. The phase field decides what BuildRenderTree draws: a block dialog, a consent
 * dialog, a denial notice, or the input view with a waiting panel. Background runs own the
 * cancellation source held in cts and drop their result once it is cancelled or replaced. Finished
 * interactions go into the conversation, and then the parent is told through OnFinished.
 */
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;
using Microsoft.AspNetCore.Components.Web;
using MelraNo.Cloud.Analysis;
using MelraNo.Cloud.Auth;
using MelraNo.Cloud.Credits;
using MelraNo.Cloud.Subscriptions;
using MelraNo.Core.Access;
using MelraNo.Core.Ai;
using MelraNo.Core.Configuration;
using MelraNo.Core.Diagnostics;
using MelraNo.Core.Localization;
using MelraNo.Core.Subscriptions;
using MelraNo.Data;
using MelraNo.Ui.Services;

namespace MelraNo.Ui.Components
{
    /// <summary>
    /// Esecuzione di una richiesta di analisi IA: pre-check (server, piano, crediti), consenso, chiamata, poi cessione al chiamante.
    /// </summary>
    public class AnalysisResultView : ComponentBase, IDisposable
    {
        [Inject] private ILocalizer L { get; set; } = default!;
        [Inject] private IActivityLog Log { get; set; } = default!;
        [Inject] private AnalysisInputService InputSvc { get; set; } = default!;
        [Inject] private AiConversation Conversation { get; set; } = default!;
        [Inject] private AnalysisHistoryStore History { get; set; } = default!;
        [Inject] private AppEnvironment Env { get; set; } = default!;
        [Inject] private IAnalysisApiClient Api { get; set; } = default!;
        [Inject] private AuthService Auth { get; set; } = default!;
        [Inject] private AppConfig Config { get; set; } = default!;
        [Inject] private NavigationManager Nav { get; set; } = default!;
        [Inject] private CreditBalanceService Credits { get; set; } = default!;
        [Inject] private IServerContactMonitor ServerContact { get; set; } = default!;
        [Inject] private EntitlementService Entitlements { get; set; } = default!;

        /// <summary>
        /// Compared by reference, not by value: only a different AiRequest instance restarts the
        /// checks, so a parent re-render that passes the same object does nothing.
        /// </summary>
        [Parameter, EditorRequired] public AiRequest Request { get; set; } = default!;
        /// <summary>
        /// Invoked when the user closes a block or denial dialog, when input building fails, and
        /// when a run completes; a cancelled or superseded run never invokes it.
        /// </summary>
        [Parameter] public EventCallback OnFinished { get; set; }
        /// <summary>Chiamata all'avvio della chiamata reale (dopo il pre-check e il consenso): la sheet appare in quel momento.</summary>
        [Parameter] public EventCallback OnShown { get; set; }

        /// <summary>
        /// Selects the single dialog or panel drawn by BuildRenderTree; it is reset to None for
        /// each new request.
        /// </summary>
        private Phase phase;
        private enum Phase { None, Blocked, NeedConsent, Denied, Calling }

        /// <summary>
        /// Request currently being handled. After each await the checks compare it with their
        /// captured request and abandon the work if a newer one has arrived in the meantime.
        /// </summary>
        private AiRequest? shownReq;
        /// <summary>
        /// Entitlement gap from the last access check; BlockTitle, BlockBody and BlockCta use it
        /// only when neither serverUnreachable nor noCredits is set.
        /// </summary>
        private AiAccessGap gap;
        private bool noCredits;
        private bool serverUnreachable;
        /// <summary>
        /// Set when the user confirms the denial notice, so that dialog disappears at once even
        /// before the parent reacts to OnFinished.
        /// </summary>
        private bool deniedAck;
        private AnalysisPrompt? prompt;
        /// <summary>
        /// Input built by Proceed; it stays null until the checks and consent pass, which keeps the
        /// item view hidden while a dialog is showing.
        /// </summary>
        private AnalysisInput? computed;
        /// <summary>
        /// Cancellation source of the current background run. Replacing or clearing it makes an
        /// older run see ReferenceEquals(cts, mine) fail and discard its result.
        /// </summary>
        private CancellationTokenSource? cts;

        /// <summary>Il tool "Crea prompt": in dev visibile a tutti, altrove agli admin.</summary>
        private bool PromptToolVisible => Env == AppEnvironment.Development || (Auth.Current?.IsAdmin ?? false);

        protected override void BuildRenderTree(RenderTreeBuilder builder)
        {
            // The item view and the waiting panel need an input with Ok status and enrichment. A
            // failed build goes straight to FinishWith and never reaches this view.
            if (computed is { Status: AnalysisInputStatus.Ok, Enrichment: not null })
            {
                builder.OpenComponent<AnalysisItemView>(0);
                builder.AddComponentParameter(1, "Interaction", ReadsInteraction());
                builder.CloseComponent();
                // The panel shows only while a call or prompt preview is in flight; the input view
                // above stays after the phase changes.
                if (phase == Phase.Calling)
                {
                    builder.OpenElement(2, "div");
                    builder.AddAttribute(3, "class", "panel");
                    builder.OpenElement(4, "div");
                    builder.AddAttribute(5, "class", "panel-header");
                    builder.AddMarkupContent(6, "<span class=\"panel-header-suit r\">&hearts;</span> ");
                    builder.OpenElement(7, "span");
                    builder.AddAttribute(8, "class", "panel-title");
                    builder.AddContent(9, L["ia.panel.title"]);
                    builder.CloseElement();
                    builder.CloseElement();
                    builder.AddMarkupContent(10, " ");
                    builder.OpenElement(11, "div");
                    builder.AddAttribute(12, "class", "panel-body");
                    builder.OpenElement(13, "div");
                    builder.AddAttribute(14, "class", "ia-calling muted");
                    builder.AddContent(15, L["ia.calling"]);
                    builder.CloseElement();
                    builder.CloseElement();
                    builder.CloseElement();
                }
            }

            // A block dialog ends rendering here, so no consent or denial dialog can appear at the
            // same time.
            if (phase == Phase.Blocked)
            {
                builder.OpenElement(16, "div");
                builder.AddAttribute(17, "class", "modal-backdrop");
                builder.OpenElement(18, "div");
                builder.AddAttribute(19, "class", "modal-card");
                builder.OpenElement(20, "h3");
                builder.AddAttribute(21, "class", "modal-title");
                builder.AddContent(22, BlockTitle());
                builder.CloseElement();
                builder.AddMarkupContent(23, " ");
                builder.OpenElement(24, "p");
                builder.AddAttribute(25, "class", "modal-body");
                builder.AddContent(26, BlockBody());
                builder.CloseElement();
                builder.AddMarkupContent(27, " ");
                builder.OpenElement(28, "div");
                builder.AddAttribute(29, "class", "modal-actions");
                builder.OpenElement(30, "button");
                builder.AddAttribute(31, "class", "btn");
                builder.AddAttribute(32, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, DismissBlock));
                builder.AddContent(33, L["ia.block.close"]);
                builder.CloseElement();
                // An offline server has no plan or credit remedy, so only the close button is
                // offered; this is why BlockCta needs no offline branch.
                if (!serverUnreachable)
                {
                    builder.OpenElement(34, "button");
                    builder.AddAttribute(35, "class", "btn primary");
                    builder.AddAttribute(36, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, GoPlans));
                    builder.AddContent(37, BlockCta());
                    builder.CloseElement();
                }
                builder.CloseElement();
                builder.CloseElement();
                builder.CloseElement();
                return;
            }

            // Shown when no consent choice has been stored yet; either button stores the choice,
            // so later requests skip this dialog.
            if (phase == Phase.NeedConsent)
            {
                builder.OpenElement(38, "div");
                builder.AddAttribute(39, "class", "modal-backdrop");
                builder.OpenElement(40, "div");
                builder.AddAttribute(41, "class", "modal-card");
                builder.OpenElement(42, "h3");
                builder.AddAttribute(43, "class", "modal-title");
                builder.AddContent(44, L["ia.consent.title"]);
                builder.CloseElement();
                // The localized body is split in two pieces so the privacy link can be placed as a
                // real anchor element between them, without injecting markup.
                var (beforeLink, afterLink) = LegalTexts.SplitAroundLink(L["ia.consent.body"]);
                builder.OpenElement(45, "p");
                builder.AddAttribute(46, "class", "modal-body");
                builder.AddContent(47, beforeLink);
                builder.OpenElement(48, "a");
                builder.AddAttribute(49, "href", LegalTexts.PrivacyUrl(L.Current));
                builder.AddContent(50, L["login.privacy.link"]);
                builder.CloseElement();
                builder.AddContent(51, afterLink);
                builder.CloseElement();
                builder.AddMarkupContent(52, " ");
                builder.OpenElement(53, "div");
                builder.AddAttribute(54, "class", "modal-actions");
                builder.OpenElement(55, "button");
                builder.AddAttribute(56, "class", "btn");
                builder.AddAttribute(57, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, DeclineConsent));
                builder.AddContent(58, L["ia.consent.decline"]);
                builder.CloseElement();
                builder.AddMarkupContent(59, " ");
                builder.OpenElement(60, "button");
                builder.AddAttribute(61, "class", "btn primary");
                builder.AddAttribute(62, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, AcceptConsent));
                builder.AddContent(63, L["ia.consent.accept"]);
                builder.CloseElement();
                builder.CloseElement();
                builder.CloseElement();
                builder.CloseElement();
                return;
            }

            // Once deniedAck is set, nothing from this branch renders, even though the phase stays
            // Denied.
            if (phase == Phase.Denied && !deniedAck)
            {
                builder.OpenElement(64, "div");
                builder.AddAttribute(65, "class", "modal-backdrop");
                builder.OpenElement(66, "div");
                builder.AddAttribute(67, "class", "modal-card");
                builder.OpenElement(68, "h3");
                builder.AddAttribute(69, "class", "modal-title");
                builder.AddContent(70, L["ia.denied.title"]);
                builder.CloseElement();
                builder.AddMarkupContent(71, " ");
                builder.OpenElement(72, "p");
                builder.AddAttribute(73, "class", "modal-body");
                builder.AddContent(74, L["ia.denied.body"]);
                builder.CloseElement();
                builder.AddMarkupContent(75, " ");
                builder.OpenElement(76, "div");
                builder.AddAttribute(77, "class", "modal-actions");
                builder.OpenElement(78, "button");
                builder.AddAttribute(79, "class", "btn primary");
                builder.AddAttribute(80, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, AckDenied));
                builder.AddContent(81, L["ia.denied.ok"]);
                builder.CloseElement();
                builder.CloseElement();
                builder.CloseElement();
                builder.CloseElement();
            }
        }

        protected override async Task OnParametersSetAsync()
        {
            // A repeated call with the same instance returns early, so no check runs twice and a
            // run in flight is not cancelled.
            if (ReferenceEquals(Request, shownReq))
                return;
            shownReq = Request;
            // The request is captured locally so the checks after each await can tell whether
            // Request was replaced while they were waiting.
            var req = Request;
            phase = Phase.None;
            gap = AiAccessGap.None;
            noCredits = false;
            serverUnreachable = false;
            deniedAck = false;
            prompt = null;
            computed = null;
            // Cancels any earlier run. Its own cts check would also fail once this field is
            // cleared, so a late result from it is dropped either way.
            cts?.Cancel();
            cts = null;
            // A null request still updates shownReq, so repeated null parameters are also ignored
            // by the reference check above.
            if (Request is null)
                return;

            // Crea prompt non consuma: niente pre-check server/piano/crediti.
            if (!Request.PromptOnly || !PromptToolVisible)
            {
                // Server irraggiungibile: non si avvia nulla.
                var contact = await ServerContact.VerifyNowAsync();
                // The server check may outlast the request; if the parent has meanwhile passed a
                // new one, this stale result must not set the block state.
                if (!ReferenceEquals(shownReq, req))
                    return;
                if (contact != ServerContactState.Reachable)
                {
                    Log.Warn($"Analisi IA non avviata: server non raggiungibile ({Request.Label})");
                    serverUnreachable = true;
                    phase = Phase.Blocked;
                    return;
                }

                // Gate di accesso: servono App e add-on IA; altrimenti blocco e upsell.
                var entitlement = await Entitlements.GetAsync(false);
                if (!ReferenceEquals(shownReq, req))
                    return;
                gap = entitlement.AiGap;
                if (gap != AiAccessGap.None)
                {
                    // The log text states which subscription is missing, using the same App or
                    // AI-add-on split that BlockTitle uses.
                    Log.Warn($"Analisi IA non avviata: manca {(gap == AiAccessGap.App ? "l'abbonamento App" : "l'add-on IA")} ({Request.Label})");
                    phase = Phase.Blocked;
                    return;
                }

                // Pre-check crediti sul costo della richiesta: se non bastano nessuna chiamata, nessun consumo, upsell.
                var balance = await Credits.GetAsync(false);
                var costs = await Credits.GetDepthCostsAsync();
                // A single staleness check covers both credit awaits, because state is only
                // written after both have returned.
                if (!ReferenceEquals(shownReq, req))
                    return;
                // Cost is looked up by the code of the request's depth. If the map has no entry
                // for that code, required is 0; for example, an entry of 5 makes required 5.
                long required = costs.TryGetValue(AnalysisDepthCodes.ToCode(Request.Depth), out var c) ? c : 0;
                // Trial and unlimited-plan flags are passed to the pre-check together with balance
                // and cost; a missing state or plan counts as false.
                bool trial = entitlement.State?.IsTrialActive(DateTime.UtcNow) ?? false;
                bool unlimited = entitlement.AiPlan?.HasUnlimitedAnalyses ?? false;
                if (CreditPrecheck.Evaluate(balance, required, DateTime.UtcNow, trial, unlimited) == CreditPrecheckResult.ShowUpsell)
                {
                    // The log records both the cost and the balance, with a null balance shown as
                    // 0.
                    Log.Warn($"Analisi IA non avviata: crediti insufficienti (servono {required}, saldo {balance?.Total ?? 0}) ({Request.Label})");
                    noCredits = true;
                    phase = Phase.Blocked;
                    return;
                }
            }

            // Consenso globale: concesso -> si procede; rifiutato -> spiegazione; non ancora scelto -> richiesta.
            switch (Config.GetHandSharingConsent())
            {
                case HandSharingConsent.Granted:
                    Proceed();
                    break;
                case HandSharingConsent.Denied:
                    phase = Phase.Denied;
                    break;
                default:
                    phase = Phase.NeedConsent;
                    break;
            }
        }

        private void Proceed()
        {
            // RawHand requests and user-entered text are built by different InputSvc methods, but
            // both get the request's depth.
            computed = Request.Kind == AiRequestKind.RawHand
                ? InputSvc.BuildFromRawHand(Request.Payload, Request.Depth)
                : InputSvc.BuildFromUserInput(Request.Payload, Request.Depth);
            // A failed build ends the flow with an interaction that has input only: no outcome, no
            // prompt and no server call. FinishWith is started without being awaited.
            if (computed.Status != AnalysisInputStatus.Ok)
            {
                // Non partita nulla: nessuna chiamata, nessun credito.
                Log.Info($"Analisi IA non avviata: {computed.Status} ({Request.Label})");
                _ = FinishWith(new AiInteraction { Input = computed, Label = Request.Label, Origin = Request.Origin });
                return;
            }
            // Same condition as the pre-check skip, so the prompt-only route here always matches a
            // request that skipped the paid checks.
            if (Request.PromptOnly && PromptToolVisible)
            {
                StartPromptOnly();
                return;
            }
            StartCall();
        }

        /// <summary>Interazione mostrata durante la chiamata: solo l'input, senza esito ne' prompt.</summary>
        private AiInteraction ReadsInteraction() => new()
        {
            Input = computed!,
            Label = Request.Label,
            Origin = Request.Origin
        };

        // Consenso: accettato -> salvato e si procede subito; rifiutato -> salvato e si spiega il perche'.
        private void AcceptConsent()
        {
            // Saved before Proceed, so the next request goes through the Granted case without
            // showing the dialog.
            Config.SetHandSharingConsent(HandSharingConsent.Granted);
            Proceed();
        }

        private void DeclineConsent()
        {
            // Saved as Denied: later requests go straight to the denial notice until the stored
            // value changes.
            Config.SetHandSharingConsent(HandSharingConsent.Denied);
            phase = Phase.Denied;
        }

        private async Task AckDenied()
        {
            // Set before awaiting the parent, so the dialog is already gone if the parent keeps
            // this component rendered.
            deniedAck = true;
            await OnFinished.InvokeAsync();
        }

        /// <summary>
        /// Priority is offline first, then missing credits, then the entitlement gap. Each check in
        /// OnParametersSetAsync returns after setting its flag, so only one of them is set at a
        /// time.
        /// </summary>
        private string BlockTitle() => serverUnreachable ? L["ia.block.offline.title"]
            : noCredits ? L["credits.block.title"]
            : gap == AiAccessGap.App ? L["ia.block.app.title"] : L["ia.block.ai.title"];

        private string BlockBody() => serverUnreachable ? L["ia.block.offline.body"]
            : noCredits ? L["credits.block.body"]
            : gap == AiAccessGap.App ? L["ia.block.app.body"] : L["ia.block.ai.body"];

        /// <summary>
        /// Missing credits leads to the credit packs label; an App gap and an AI add-on gap get
        /// different plan labels.
        /// </summary>
        private string BlockCta() => noCredits ? L["credits.cta.packs"]
            : gap == AiAccessGap.App ? L["ia.block.plans"] : L["ia.block.plans_ai"];

        private async Task DismissBlock()
        {
            await OnFinished.InvokeAsync();
        }

        private async Task GoPlans()
        {
            // Navigates to the relative "piani" route, then notifies the parent as a plain
            // dismissal would.
            Nav.NavigateTo("piani");
            await OnFinished.InvokeAsync();
        }

        private void StartCall()
        {
            // Set before the background task starts, so the next render shows the waiting panel.
            phase = Phase.Calling;
            Log.Info("Analisi IA: richiesta inviata (" + Request.Label + ")");
            // La sheet appare con la chiamata reale.
            _ = OnShown.InvokeAsync();
            // A fresh source per run; the run keeps its own reference so it can tell later whether
            // cts still points to it.
            var local = new CancellationTokenSource();
            cts = local;
            _ = RunAsync(computed!, local);
        }

        /// <summary>Dev: chiede al backend il prompt composto nel punto in cui partirebbe la chiamata IA, SENZA chiamarla e SENZA
        /// addebito.</summary>
        private void StartPromptOnly()
        {
            // Uses the same Calling phase and waiting panel as a real analysis, but runs
            // RunPromptOnlyAsync, which calls PromptOnlyAsync instead of AnalyzeAsync.
            phase = Phase.Calling;
            Log.Info("Crea prompt (dev): richiesta al backend, nessuna chiamata LLM e zero crediti (" + Request.Label + ")");
            _ = OnShown.InvokeAsync();
            var local = new CancellationTokenSource();
            cts = local;
            _ = RunPromptOnlyAsync(computed!, local);
        }

        private async Task RunPromptOnlyAsync(AnalysisInput input, CancellationTokenSource mine)
        {
            var en = input.Enrichment!;
            AnalysisApiResult outcome;
            try
            {
                // A null token gives an Unauthorized outcome without contacting the API. The depth
                // comes from the enrichment, not from the request.
                var token = await Auth.GetValidAccessTokenAsync(mine.Token);
                outcome = token is null
                    ? new AnalysisApiResult.Unauthorized()
                    : await Api.PromptOnlyAsync(token, input.RawHand!, input.HeroCounters!, input.VillainCounters!, input.CountersFormat, en.Depth, mine.Token);
            }
            catch (OperationCanceledException)
            {
                // Cancellation ends the task silently: no log, no conversation entry and no
                // OnFinished.
                return;
            }
            catch (Exception ex)
            {
                // Any other exception becomes a Failure outcome carrying its message, so the
                // parent is still notified.
                outcome = new AnalysisApiResult.Failure("unexpected", ex.Message);
            }
            // Drops the result if this run was cancelled or replaced after the call returned.
            if (mine.Token.IsCancellationRequested || !ReferenceEquals(cts, mine))
                return;
            LogOutcome(outcome);
            // Only a PromptOnly result that has a prompt becomes a preview; every other outcome,
            // including PromptOnly without a prompt, is reported as an outcome below.
            if (outcome is AnalysisApiResult.PromptOnly po && po.Prompt is { } pr)
            {
                prompt = new AnalysisPrompt(pr.System, pr.User);
                // Anteprima, non analisi vera: niente esito.
                await FinishWith(new AiInteraction { Input = input, Label = Request.Label, Prompt = prompt, Origin = Request.Origin });
                return;
            }
            await FinishWith(new AiInteraction { Input = input, Label = Request.Label, Outcome = outcome, Origin = Request.Origin });
        }

        private async Task RunAsync(AnalysisInput input, CancellationTokenSource mine)
        {
            // This ID goes to the pending list, to AnalyzeAsync and later to the ack, so all three
            // refer to the same server-side request.
            var requestId = Guid.NewGuid();
            var en = input.Enrichment!;
            // Registrata fra le pendenti PRIMA della chiamata.
            Config.AddPendingAnalysis(new PendingAnalysisRequest(requestId, Request.Label, en.HandId, en.StakeLevel, en.TableSize, DateTimeOffset.Now, Request.Origin));
            AnalysisApiResult outcome;
            try
            {
                var token = await Auth.GetValidAccessTokenAsync(mine.Token);
                outcome = token is null
                    ? new AnalysisApiResult.Unauthorized()
                    : await Api.AnalyzeAsync(token, input.RawHand!, input.HeroCounters!, input.VillainCounters!, input.CountersFormat, en.Depth, requestId, mine.Token);
            }
            catch (OperationCanceledException)
            {
                // Returns before the pending entry is removed, so a cancelled analysis stays
                // listed as pending.
                return;
            }
            catch (Exception ex)
            {
                outcome = new AnalysisApiResult.Failure("unexpected", ex.Message);
            }

            // Solo un esito conclusivo la toglie dalle pendenti.
            if (AnalysisOutcomePolicy.IsConclusive(outcome))
                Config.RemovePendingAnalysis(requestId);

            // After this point only the current run changes credits, entitlements, history and the
            // conversation.
            if (mine.Token.IsCancellationRequested || !ReferenceEquals(cts, mine))
                return;

            LogOutcome(outcome);
            // Esito legato al piano: la snapshot degli abbonamenti in memoria va riletta.
            if (outcome is AnalysisApiResult.SubscriptionRequired or AnalysisApiResult.AiSubscriptionRequired or AnalysisApiResult.OverStakeCeiling)
                Entitlements.Invalidate();
            // Every outcome that reaches this point is passed to the credit service, including
            // refusals and failures.
            Credits.ApplyOutcome(outcome);
            if (outcome is AnalysisApiResult.Delivered del && del.Prompt is { } pr)
                prompt = new AnalysisPrompt(pr.System, pr.User);
            // Only a delivered analysis is written to history, counted and acknowledged; the ack
            // is started without being awaited.
            if (outcome is AnalysisApiResult.Delivered bd)
            {
                // Confermata sul server: storico locale + ack.
                WriteHistory(en, bd.Analysis!);
                Config.IncrementAnalysesDone();
                _ = AckAsync(requestId);
            }
            // The prompt is attached when a delivered result carried one; otherwise it stays null
            // from the reset in OnParametersSetAsync.
            await FinishWith(new AiInteraction { Input = input, Label = Request.Label, Outcome = outcome, Prompt = prompt, Origin = Request.Origin });
        }

        /// <summary>Traccia l'esito nel log attivita'.</summary>
        private void LogOutcome(AnalysisApiResult r)
        {
            // The switch has no default, so a result type not listed here writes no log line.
            switch (r)
            {
                case AnalysisApiResult.Delivered d:
                    Log.Ok($"Analisi IA consegnata: hand={d.HandId} stake={d.StakeLevel} band={d.Band} depth={d.Depth} model={d.Model} ({d.Charged} crediti, saldo {d.Balance})");
                    break;
                case AnalysisApiResult.InvalidHand:
                    Log.Info("Analisi IA: mano non valida");
                    break;
                case AnalysisApiResult.MultipleHands m:
                    Log.Info($"Analisi IA: {m.Count} mani incollate (1 per richiesta)");
                    break;
                case AnalysisApiResult.NoHeroDecision:
                    Log.Info("Analisi IA: l'hero non ha deciso niente in questa mano (nessun addebito)");
                    break;
                case AnalysisApiResult.InsufficientCredits ic:
                    Log.Warn($"Analisi IA: crediti insufficienti (servono {ic.Required}, saldo {ic.Balance})");
                    break;
                case AnalysisApiResult.Rejected rej:
                    Log.Warn($"Analisi IA rifiutata dal verificatore: crediti RIMBORSATI, saldo {rej.Balance}");
                    break;
                case AnalysisApiResult.Unavailable un:
                    Log.Warn($"Analisi IA non disponibile (il modello ha declinato): crediti RIMBORSATI, saldo {un.Balance}");
                    break;
                case AnalysisApiResult.OverStakeCeiling o:
                    Log.Warn($"Analisi IA: mano {o.StakeLevel} sopra il tetto del piano (upsell)");
                    break;
                case AnalysisApiResult.SubscriptionRequired:
                    Log.Warn("Analisi IA: nessun abbonamento App attivo");
                    break;
                case AnalysisApiResult.AiSubscriptionRequired:
                    Log.Warn("Analisi IA: App attiva ma nessun add-on IA (upsell)");
                    break;
                case AnalysisApiResult.Disabled:
                    Log.Info("Analisi IA non attiva in questa versione (nessuna chiamata al backend)");
                    break;
                case AnalysisApiResult.Unauthorized:
                    Log.Warn("Analisi IA: sessione non autorizzata");
                    break;
                case AnalysisApiResult.ServiceDown:
                    Log.Error("Analisi IA: servizio non disponibile (riprova piu' tardi). Nessun credito resta addebitato: il rimborso e' automatico");
                    break;
                case AnalysisApiResult.Failure f:
                    Log.Error("Analisi IA fallita: " + f.Message + ". Se l'analisi era stata addebitata viene rimborsata o recuperata automaticamente");
                    break;
                case AnalysisApiResult.InProgress:
                    Log.Info("Analisi IA ancora in lavorazione sul server: la ritrovi riaprendo la sezione IA (nessun nuovo addebito)");
                    break;
                case AnalysisApiResult.AlreadyDelivered:
                    Log.Info("Analisi IA gia' consegnata in precedenza: e' nello storico su questo computer");
                    break;
                case AnalysisApiResult.Unknown:
                    Log.Warn("Analisi IA: richiesta sconosciuta al server. Eventuali crediti addebitati vengono restituiti automaticamente");
                    break;
                // Must stay above the plain PromptOnly case: that case would match every
                // PromptOnly result, with or without a prompt.
                case AnalysisApiResult.PromptOnly po when po.Prompt is not null:
                    Log.Ok("Crea prompt (dev): prompt ricevuto dal backend (zero crediti)");
                    break;
                case AnalysisApiResult.PromptOnly:
                    Log.Warn("Crea prompt (dev): il backend ha risposto senza prompt");
                    break;
            }
        }

        // Best-effort: gli errori si ignorano.
        private async Task AckAsync(Guid requestId)
        {
            try
            {
                // Uses CancellationToken.None, so the ack does not depend on this component's
                // cancellation source and still runs after Dispose.
                var token = await Auth.GetValidAccessTokenAsync(CancellationToken.None);
                if (token is not null)
                    await Api.AckAsync(token, requestId);
            }
            catch { }
        }

        /// <summary>Scrive nello storico locale la consegna gia' confermata dal server (best-effort).</summary>
        private void WriteHistory(AnalysisEnrichment e, string analysisText)
        {
            // The history owner is the configured account username, then the signed-in user's ID,
            // then the literal "utente" when both are null.
            string username = Config.GetAccountUsername() ?? Auth.Current?.UserId ?? "utente";
            // A failed append is swallowed, so history errors never stop FinishWith or the ack.
            try { History.Append(username, DateTimeOffset.Now, e.HandId, e.StakeLevel, e.TableSize, analysisText); }
            catch { }
        }

        /// <summary>Porta l'interazione nel thread di conversazione e cede al chiamante.</summary>
        private async Task FinishWith(AiInteraction interaction)
        {
            // The conversation receives the interaction before the parent is notified, so it is
            // already present when the parent reacts.
            Conversation.Add(interaction);
            await OnFinished.InvokeAsync();
        }

        public void Dispose()
        {
            // Cancelling makes a run in flight either catch OperationCanceledException or fail its
            // token check, so it writes nothing after disposal.
            cts?.Cancel();
        }
    }
}
