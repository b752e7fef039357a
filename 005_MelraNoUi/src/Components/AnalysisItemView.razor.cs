/*
 * Renders one AI hand-analysis interaction as a Blazor render tree built by hand. Five input
 * statuses that cannot be analysed each produce a single localized message and stop. With
 * enrichment data, it shows the hand panel, then either the delivered analysis or a localized
 * outcome message with an optional purchase button, then the prompt panel when allowed. Without
 * enrichment, only a delivered analysis is shown. Analysis text goes through RenderMarkdown
 * (Markdig, LinkStripper, jargon glosses, street highlighting), and the copied field set by Copy
 * changes the prompt button label on later renders.
 */
using Markdig;
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;
using Microsoft.AspNetCore.Components.Web;
using Microsoft.JSInterop;
using MelraNo.Cloud.Analysis;
using MelraNo.Cloud.Auth;
using MelraNo.Core.Ai;
using MelraNo.Core.Configuration;
using MelraNo.Core.Hands;
using MelraNo.Core.Localization;
using MelraNo.Data;
using MelraNo.Ui.Localization;
using MelraNo.Ui.Services;
using System.Net;

namespace MelraNo.Ui.Components;

/// <summary>
/// Render di una singola analisi: gli stati non analizzabili dell'input
/// (non trovata, indisponibile, non valida, multiple, senza decisione)
/// mostrano solo un messaggio; altrimenti mano → analisi consegnata o esito
/// tipizzato del backend, più il prompt per Development/admin.
/// </summary>
public class AnalysisItemView : ComponentBase
{
    // Markdig configurato senza HTML grezzo: il backend restituisce testo
    // non fidato, quindi i tag inline vengono esclusi alla sorgente.
    private static readonly MarkdownPipeline MdPipeline = new MarkdownPipelineBuilder().DisableHtml().Build();

    /// <summary>
    /// Every branch of the render reads from this object: Input picks the branch, Outcome the
    /// result panel, and Prompt the dev-tool panel.
    /// </summary>
    [Parameter, EditorRequired] public AiInteraction Interaction { get; set; } = default!;
    [Inject] private ILocalizer L { get; set; } = default!;
    [Inject] private AppEnvironment Env { get; set; } = default!;
    [Inject] private AuthService Auth { get; set; } = default!;
    [Inject] private NavigationManager Nav { get; set; } = default!;
    [Inject] private IJSRuntime JS { get; set; } = default!;

    /// <summary>
    /// Sequence numbers are literal and unique per call site, so Blazor's diff can match frames
    /// between renders. A new element needs a number not already used here.
    /// </summary>
    protected override void BuildRenderTree(RenderTreeBuilder builder)
    {
        // Each status branch below returns early, so at most one message is rendered. A status not
        // in these five falls through to the enrichment checks.
        var input = Interaction.Input;

        if (input.Status == AnalysisInputStatus.HandNotFound)
        {
            builder.OpenElement(0, "div");
            builder.AddAttribute(1, "class", "narrative");
            builder.OpenElement(2, "div");
            builder.AddAttribute(3, "class", "narrative-text");
            // The formatted string is emitted as a MarkupString, so the template can carry markup.
            // The label is HTML-encoded first so that its text can only appear as text: a label
            // containing "<b>" shows the literal characters.
            builder.AddContent(4, (MarkupString)string.Format(L["ia.status.not_found"], WebUtility.HtmlEncode(Interaction.Label)));
            builder.CloseElement();
            builder.CloseElement();
            return;
        }

        if (input.Status == AnalysisInputStatus.RawUnavailable)
        {
            builder.OpenElement(5, "div");
            builder.AddAttribute(6, "class", "narrative");
            builder.OpenElement(7, "div");
            builder.AddAttribute(8, "class", "narrative-text");
            // Passed as a plain string, so Blazor encodes it as text, unlike the MarkupString
            // branches.
            builder.AddContent(9, L["ia.status.raw_unavailable"]);
            builder.CloseElement();
            builder.CloseElement();
            return;
        }

        if (input.Status == AnalysisInputStatus.InvalidHand)
        {
            builder.OpenElement(10, "div");
            builder.AddAttribute(11, "class", "narrative");
            builder.OpenElement(12, "div");
            builder.AddAttribute(13, "class", "narrative-text");
            builder.AddContent(14, L["ia.status.invalid"]);
            builder.CloseElement();
            builder.CloseElement();
            return;
        }

        if (input.Status == AnalysisInputStatus.MultipleHands)
        {
            builder.OpenElement(15, "div");
            builder.AddAttribute(16, "class", "narrative");
            builder.OpenElement(17, "div");
            builder.AddAttribute(18, "class", "narrative-text");
            // The template is treated as markup, and HandCount fills its {0} placeholder; a count
            // of 3 becomes "3" inside the localized sentence.
            builder.AddContent(19, (MarkupString)string.Format(L["ia.status.multiple"], input.HandCount));
            builder.CloseElement();
            builder.CloseElement();
            return;
        }

        if (input.Status == AnalysisInputStatus.NoHeroDecision)
        {
            builder.OpenElement(20, "div");
            builder.AddAttribute(21, "class", "narrative");
            builder.OpenElement(22, "div");
            builder.AddAttribute(23, "class", "narrative-text");
            builder.AddContent(24, L["ia.status.no_decision"]);
            builder.CloseElement();
            builder.CloseElement();
            return;
        }

        // With enrichment, the hand panel is always rendered, even when the hand itself is
        // suppressed below.
        var enrichment = input.Enrichment;
        if (enrichment != null)
        {
            // la mano si mostra solo se i fatti strutturali si riferiscono alla stessa mano
            var model = input.Model;
            var facts = enrichment.StructuralFacts;
            // The hand is kept only when the model and facts both exist and carry the same HandId.
            // For example, a model with HandId 42 and facts with HandId 41 yield null, so the
            // panel gets no hand.
            HandModel? hand = model != null && facts != null && facts.HandId == model.HandId ? model : null;

            builder.OpenComponent<HandOnlyPanel>(25);
            builder.AddComponentParameter(26, "Hand", hand);
            builder.AddComponentParameter(27, "HandId", enrichment.HandId);
            // Facts are passed only alongside a shown hand, so the panel never receives facts for
            // a hand it is not drawing.
            builder.AddComponentParameter(28, "Facts", hand == null ? null : enrichment.StructuralFacts);
            // A child fragment for the panel's meta line. StakeLevel "NL10" and TableSize 6 render
            // as "NL10 · 6-max".
            builder.AddAttribute(29, "MetaContent", (RenderFragment)(meta =>
            {
                meta.AddContent(30, enrichment.StakeLevel);
                meta.AddMarkupContent(31, " · ");
                meta.AddContent(32, enrichment.TableSize);
                meta.AddContent(33, "-max");
            }));
            builder.CloseComponent();

            // A Delivered outcome gets the analysis panel, any other non-null outcome gets a
            // message, and a null outcome leaves this slot empty.
            if (Interaction.Outcome is AnalysisApiResult.Delivered delivered)
            {
                builder.OpenElement(34, "div");
                builder.AddAttribute(35, "class", "panel");
                builder.OpenElement(36, "div");
                builder.AddAttribute(37, "class", "panel-header");
                builder.AddMarkupContent(38, "<span class=\"panel-header-suit r\">&hearts;</span>\r\n                ");
                builder.OpenElement(39, "span");
                builder.AddAttribute(40, "class", "panel-title");
                builder.AddContent(41, L["ia.panel.title"]);
                builder.CloseElement();
                builder.AddMarkupContent(42, "\r\n                ");
                builder.OpenElement(43, "span");
                builder.AddAttribute(44, "class", "panel-meta");
                // The label depends on the charged count: 0 or less shows the free text, 1 the
                // singular text, and 2 or more formats the number into the template.
                builder.AddContent(45, DeliveredMeta(delivered));
                builder.CloseElement();
                builder.CloseElement();
                builder.AddMarkupContent(46, "\r\n            ");
                builder.OpenElement(47, "div");
                builder.AddAttribute(48, "class", "panel-body");
                builder.OpenElement(49, "div");
                builder.AddAttribute(50, "class", "ia-analysis-text");
                // The Markdown output is inserted unencoded as MarkupString, so RenderMarkdown's
                // pipeline alone decides what HTML reaches the page.
                builder.AddContent(51, (MarkupString)RenderMarkdown(delivered.Analysis));
                builder.CloseElement();
                builder.AddMarkupContent(52, "\r\n                ");
                builder.OpenElement(53, "p");
                builder.AddAttribute(54, "class", "ia-disclaimer");
                builder.AddContent(55, L["ia.disclaimer"]);
                builder.CloseElement();
                builder.CloseElement();
                builder.CloseElement();
            }
            else if (Interaction.Outcome is { } outcome)
            {
                builder.OpenElement(56, "div");
                builder.AddAttribute(57, "class", "narrative");
                builder.OpenElement(58, "div");
                builder.AddAttribute(59, "class", "narrative-text");
                builder.AddContent(60, OutcomeMessage(outcome));
                builder.CloseElement();
                // Only InsufficientCredits and TrialMicroLimit return a label, so the button
                // appears only for those two outcomes.
                var upsell = UpsellLabel(outcome);
                if (upsell != null)
                {
                    builder.OpenElement(61, "div");
                    builder.AddAttribute(62, "style", "margin-top:10px");
                    builder.OpenElement(63, "button");
                    builder.AddAttribute(64, "class", "btn primary");
                    // The click goes to GoPlans, which navigates away without touching this
                    // component's state.
                    builder.AddAttribute(65, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, GoPlans));
                    builder.AddContent(66, upsell);
                    builder.CloseElement();
                    builder.CloseElement();
                }
                builder.CloseElement();
            }

            // This check is independent of the outcome, so the prompt panel also appears while no
            // outcome exists yet. Visibility requires the Development environment or a current
            // user flagged admin; with no logged-in user, the user check counts as false.
            if (PromptToolVisible && Interaction.Prompt is { } prompt)
            {
                builder.OpenElement(67, "div");
                builder.AddAttribute(68, "class", "panel");
                builder.OpenElement(69, "div");
                builder.AddAttribute(70, "class", "panel-header");
                builder.AddMarkupContent(71, "<span class=\"panel-header-suit r\">&hearts;</span>\r\n                ");
                builder.AddMarkupContent(72, "<span class=\"panel-title\">Prompt (dev-tool)</span>\r\n                ");
                builder.AddMarkupContent(73, "<span class=\"panel-meta\">generato in locale · visibile solo a Development/admin</span>\r\n                ");
                builder.OpenElement(74, "button");
                builder.AddAttribute(75, "class", "btn primary");
                builder.AddAttribute(76, "style", "margin-left:auto");
                builder.AddAttribute(77, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, Copy));
                // Once Copy succeeds, the label switches to "Copiato!". Nothing in this component
                // sets the flag back.
                builder.AddContent(78, copied ? "Copiato!" : "Copia prompt");
                builder.CloseElement();
                builder.CloseElement();
                builder.AddMarkupContent(79, "\r\n            ");
                builder.OpenElement(80, "div");
                builder.AddAttribute(81, "class", "panel-body");
                builder.OpenElement(82, "textarea");
                builder.AddAttribute(83, "class", "ia-prompt");
                builder.AddAttribute(84, "readonly");
                builder.AddAttribute(85, "rows", "22");
                // The prompt text is added as textarea content, so Blazor shows it encoded as
                // text.
                builder.AddContent(86, prompt.Combined);
                builder.CloseElement();
                builder.CloseElement();
                builder.CloseElement();
            }
            // The return keeps the no-enrichment branch below from also rendering.
            return;
        }

        // senza arricchimento si mostra solo un'analisi già consegnata
        if (Interaction.Outcome is AnalysisApiResult.Delivered recovered)
        {
            // This fallback passes only the hand, without HandId, facts or meta content, and skips
            // the panel when no model exists. If the outcome is not Delivered, nothing at all is
            // rendered.
            if (input.Model is { } recoveredHand)
            {
                builder.OpenComponent<HandOnlyPanel>(87);
                builder.AddComponentParameter(88, "Hand", recoveredHand);
                builder.CloseComponent();
            }
            builder.OpenElement(89, "div");
            builder.AddAttribute(90, "class", "panel");
            builder.OpenElement(91, "div");
            builder.AddAttribute(92, "class", "panel-header");
            builder.AddMarkupContent(93, "<span class=\"panel-header-suit r\">&hearts;</span>\r\n            ");
            builder.OpenElement(94, "span");
            builder.AddAttribute(95, "class", "panel-title");
            builder.AddContent(96, L["ia.panel.title"]);
            builder.CloseElement();
            builder.AddMarkupContent(97, "\r\n            ");
            builder.OpenElement(98, "span");
            builder.AddAttribute(99, "class", "panel-meta");
            builder.AddContent(100, L["ia.recovered.meta"]);
            builder.CloseElement();
            builder.CloseElement();
            builder.AddMarkupContent(101, "\r\n        ");
            builder.OpenElement(102, "div");
            builder.AddAttribute(103, "class", "panel-body");
            builder.OpenElement(104, "div");
            builder.AddAttribute(105, "class", "ia-analysis-text");
            // This uses the same Markdown pipeline as the enriched branch. The meta text is the
            // fixed recovered label rather than a charge count.
            builder.AddContent(106, (MarkupString)RenderMarkdown(recovered.Analysis));
            builder.CloseElement();
            builder.AddMarkupContent(107, "\r\n            ");
            builder.OpenElement(108, "p");
            builder.AddAttribute(109, "class", "ia-disclaimer");
            builder.AddContent(110, L["ia.disclaimer"]);
            builder.CloseElement();
            builder.CloseElement();
            builder.CloseElement();
        }
    }

    /// <summary>
    /// Il markdown dell'analisi viene convertito con markdig usando
    /// <see cref="MarkdownExtensions.DisableHtml"/>, quindi l'HTML grezzo del
    /// testo non fidato risulta escluso a monte; i link vengono poi rimossi.
    /// </summary>
    private string RenderMarkdown(string md)
    {
        // A null markdown string is converted as empty text. Markdig output passes through
        // LinkStripper before any annotation, so later steps work on the reduced HTML.
        var html = LinkStripper.Strip(Markdig.Markdown.ToHtml(md ?? "", MdPipeline));

        // termini di gergo riconosciuti nel testo, tradotti per la lingua
        // corrente (un termine senza traduzione resta senza glossa).
        var jargonGlosses = new Dictionary<string, string>(StringComparer.Ordinal);
        // Jargon is detected on the source markdown, not on the generated HTML. Glosses are then
        // keyed by term code for the annotator.
        foreach (var term in JargonGlossary.Detect(md))
        {
            // The localizer is indexed with the term's key to get the gloss in the current
            // language.
            var t = L[term.Key];
            // A blank result, or one equal to the key itself, counts as untranslated and is
            // skipped. A repeated code overwrites the earlier entry through the indexer.
            if (!string.IsNullOrWhiteSpace(t) && t != term.Key)
                jargonGlosses[term.Code] = t;
        }

        // Glosses are applied to the HTML produced above. A term whose code is missing from the
        // dictionary gets no gloss.
        html = JargonHighlighter.Annotate(html, jargonGlosses);

        // Le street vengono evidenziate dopo il jargon.
        return StreetHighlighter.Annotate(html);
    }

    /// <summary>
    /// Meta del pannello: letture addebitate per l'analisi consegnata (localizzata).
    /// </summary>
    private string DeliveredMeta(AnalysisApiResult.Delivered d) => d.Charged <= 0
        ? L["ia.reads.delivered_meta_free"]
        : d.Charged == 1 ? L["ia.reads.delivered_meta_one"] : string.Format(L["ia.reads.delivered_meta"], d.Charged);

    /// <summary>
    /// Il prompt completo è visibile solo a Development/admin.
    /// </summary>
    private bool PromptToolVisible => Env == AppEnvironment.Development || (Auth.Current?.IsAdmin ?? false);

    /// <summary>
    /// Shared between Copy, which sets it, and the render, which reads it for the button label. It
    /// lives as long as this component instance.
    /// </summary>
    private bool copied;

    /// <summary>
    /// Runs as an event callback, so Blazor re-renders after the task completes and the new label
    /// appears.
    /// </summary>
    private async Task Copy()
    {
        // The prompt is checked again here, since the click may come after Interaction changed.
        if (Interaction.Prompt == null) return;
        // The melrano.copyText function must be defined in the page's JavaScript, or the call
        // throws.
        await JS.InvokeVoidAsync("melrano.copyText", Interaction.Prompt.Combined);
        // Set only after the JS call returns. If the call throws, the flag stays false and the
        // label is unchanged.
        copied = true;
    }

    /// <summary>Esito tipizzato → messaggio localizzato.</summary>
    private string OutcomeMessage(AnalysisApiResult o) => o switch
    {
        AnalysisApiResult.InvalidHand => L["ia.outcome.invalid"],
        AnalysisApiResult.MultipleHands mh => string.Format(L["ia.outcome.multiple"], mh.Count),
        AnalysisApiResult.NoHeroDecision => L["ia.status.no_decision"],
        AnalysisApiResult.InsufficientCredits ic => string.Format(L["ia.outcome.insufficient"], ic.Required, ic.Balance),
        AnalysisApiResult.TrialMicroLimit => L["ia.outcome.trial_micro_limit"],
        AnalysisApiResult.FairUseLimit => L["ia.outcome.fair_use"],
        AnalysisApiResult.Rejected => L["ia.outcome.rejected"],
        AnalysisApiResult.Unavailable => L["ia.outcome.unavailable"],
        AnalysisApiResult.OverStakeCeiling osc => string.Format(L["ia.outcome.over_ceiling"], osc.StakeLevel ?? ""),
        AnalysisApiResult.SubscriptionRequired => L["ia.outcome.subscription_required"],
        AnalysisApiResult.AiSubscriptionRequired => L["ia.outcome.ai_subscription_required"],
        AnalysisApiResult.InProgress => L["ia.outcome.in_progress"],
        AnalysisApiResult.AlreadyDelivered => L["ia.outcome.already_delivered"],
        AnalysisApiResult.Unknown => L["ia.outcome.unknown_request"],
        AnalysisApiResult.Disabled => L["ia.outcome.disabled"],
        AnalysisApiResult.Unauthorized => L["ia.outcome.unauthorized"],
        AnalysisApiResult.ServiceDown => L["ia.outcome.service_down"],
        AnalysisApiResult.Failure f => string.Format(L["ia.outcome.failure"], L.Error(f.Code, f.Message)),
        _ => L["ia.outcome.unknown"],
    };

    /// <summary>CTA di ricarica/acquisto solo per gli esiti da credito.</summary>
    private string? UpsellLabel(AnalysisApiResult o) => o switch
    {
        AnalysisApiResult.InsufficientCredits => L["credits.cta.packs"],
        AnalysisApiResult.TrialMicroLimit => L["credits.cta.subscribe"],
        _ => null,
    };

    /// <summary>
    /// "piani" is a relative path, resolved against the app's base URI.
    /// </summary>
    private void GoPlans() => Nav.NavigateTo("piani");

}
