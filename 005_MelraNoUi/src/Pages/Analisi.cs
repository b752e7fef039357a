/*
 * Renders the hero analysis page by hand with RenderTreeBuilder, in two halves: results for the
 * filtered period (KPI cells, cumulative P&L curve, P&L by position and by hand type) and a
 * lifetime profile for one hand format (radar, graded stat table, insights). Every filter change,
 * tab click and reset ends in Recompute, which rebuilds all displayed state from the cached hero
 * rows in allRows. LoadRows must run before Recompute, and both run again whenever the stats
 * rebuild signal fires. The render methods only read fields that Recompute fills and never query
 * the repositories themselves. While a rebuild is in progress, the profile tabs are hidden and the
 * profile and insights sections are replaced by a waiting notice.
 */
using System.Globalization;
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;
using Microsoft.AspNetCore.Components.Web;
using MelraNo.Core.Hands;
using MelraNo.Core.Localization;
using MelraNo.Core.Metrics;
using MelraNo.Core.Players;
using MelraNo.Core.Sync;
using MelraNo.Data;
using MelraNo.Ui.Components;
using MelraNo.Ui.Localization;
using MelraNo.Ui.Services;

namespace MelraNo.Ui.Pages;

/// <summary>
/// Pagina Analisi dell'hero: risultati nel periodo filtrato (KPI, curva del P&amp;L, posizioni, tipi di mano)
/// e profilo sull'intero storico nel formato mostrato (radar, tabella di giudizio, insight).
///
/// Il calcolo spetta a Data (<see cref="HeroAnalysis"/>, <see cref="HeroGrading"/>, <see cref="HeroInsights"/>): la pagina legge e mostra.
/// </summary>
[Route("/analisi")]
public class Analisi : ComponentBase, IDisposable
{
    /// <summary>Localizzazioni delle stringhe.</summary>
    [Inject] private ILocalizer L { get; set; } = null!;

    /// <summary>Stato dei rebuild delle statistiche: in corso, e segnale di cambio.</summary>
    [Inject] private StatsRebuildStatus Rebuild { get; set; } = null!;

    /// <summary>Letture sulle statistiche calcolate.</summary>
    [Inject] private StatsRepository Stats { get; set; } = null!;

    /// <summary>Letture delle mani.</summary>
    [Inject] private HandsRepository Hands { get; set; } = null!;

    /// <summary>Esiti dell'hero: punto di partenza unico di ogni calcolo.</summary>
    private List<HeroResultRow> allRows = new();

    /// <summary>Piattaforme presenti negli esiti, per il filtro.</summary>
    private string[] platforms = Array.Empty<string>();

    /// <summary>
    /// Period bounds from the two date inputs. They are null when the input is empty or after a
    /// reset, and go straight into AnalysisFilter on each Recompute.
    /// </summary>
    private DateOnly? dateFrom;
    private DateOnly? dateTo;

    /// <summary>Filtro per livello NL: vuoto vale l'intero storico.</summary>
    private string nlFilter = "";

    /// <summary>Filtro per piattaforma: vuoto vale ogni piattaforma.</summary>
    private string platformFilter = "";

    /// <summary>Banconote in cui esprimere i risultati: una sola per pagina, non si sommano -13,50 € e -5,75 $ in un -19,25.</summary>
    private Currency moneyCurrency;

    /// <summary>
    /// Placeholder with zero P&amp;L and no hands, curve or breakdowns, so the KPI cells and the
    /// kpis property can render before the first Recompute. Once computed, it holds the period
    /// results with no currency restriction, while moneyResult narrows them to the selected
    /// currency.
    /// </summary>
    private HeroAnalysisResult result = new(new HeroKpis(Money.Zero, 0, null, null, null, Money.Zero, Money.Zero, null), Array.Empty<PnlPoint>(), Array.Empty<PositionResult>(), Array.Empty<TypeResult>());

    /// <summary>Banconote presenti negli esiti: sopra una il selettore di banconota compare, sotto una non si sceglie.</summary>
    private IReadOnlyList<Currency> currencies = Array.Empty<Currency>();

    /// <summary>Risultati nella banconota scelta: sono quelli mostrati.</summary>
    private HeroAnalysisResult moneyResult = new(new HeroKpis(Money.Zero, 0, null, null, null, Money.Zero, Money.Zero, null), Array.Empty<PnlPoint>(), Array.Empty<PositionResult>(), Array.Empty<TypeResult>());

    /// <summary>P&amp;L per posizione spezzato per formato, nella banconota scelta.</summary>
    private IReadOnlyList<FormatPositions> positionsByFormat = Array.Empty<FormatPositions>();

    /// <summary>Massimo del valore assoluto tra i P&amp;L per posizione di tutti i formati: serve a dimensionare le barre, e si divide dei centesimi per dei centesimi.</summary>
    private double posAbsMax = 1;

    /// <summary>
    /// Formats the hero has counters in at the current level, each with its hand count, in the
    /// order Stats.HeroFormats returns them. The first entry is the default shown format, and more
    /// than one entry makes the tabs appear.
    /// </summary>
    private IReadOnlyList<(HandFormat Format, int Hands)> heroFormats = Array.Empty<(HandFormat, int)>();

    /// <summary>Conteggi del giocatore principale in un formato.</summary>
    private FormatCounters hero = new(null, NoCounters);

    /// <summary>
    /// Radar axes built by HeroRadar from the hero counters of the shown format; empty until
    /// Recompute runs.
    /// </summary>
    private IReadOnlyList<RadarAxis> radar = Array.Empty<RadarAxis>();

    /// <summary>Contatori dell'hero nel formato mostrato.</summary>
    private IReadOnlyDictionary<string, MetricCounter> heroStats = NoCounters;

    /// <summary>
    /// Placeholder profile: a dash tag, neutral grade and the no-data note key, kept until
    /// Recompute grades the real counters.
    /// </summary>
    private HeroProfile profile = new("—", StatGrade.Neutral, "analysis.profile.note.no_data");

    /// <summary>Righe della tabella di giudizio dell'hero.</summary>
    private IReadOnlyList<HeroStatRow> heroTable = Array.Empty<HeroStatRow>();

    /// <summary>Quanto il campione pesa nel profilo.</summary>
    private ReliabilityBadge reliability = new("analysis.reliability.none", SampleWeight.None);

    /// <summary>Insight sull'hero nel formato mostrato.</summary>
    private InsightsResult insights = new(Array.Empty<InsightItem>(), Array.Empty<InsightItem>(), Array.Empty<LocalizedText>());

    /// <summary>
    /// Shared empty counter map used whenever no format is shown, so hero and heroStats never hold
    /// null and the lookups in PctNum and Sample simply miss.
    /// </summary>
    private static readonly IReadOnlyDictionary<string, MetricCounter> NoCounters = new Dictionary<string, MetricCounter>();

    /// <summary>Formato scelto a mano nei tab del profilo; null vale il predefinito.</summary>
    private HandFormat? chosenFormat;

    /// <summary>Formato davvero mostrato: il giocatore principale si chiede in un formato, e il radar e l'insight si chiedono in quello.</summary>
    private HandFormat? shownFormat;

    /// <summary>
    /// The P&amp;L, winrate, hands and showdown cells read kpis from the unrestricted result, while
    /// the profit factor cell reads moneyKpis. With zero or one currency present, both point at the
    /// same object.
    /// </summary>
    private HeroKpis kpis => result.Kpis;
    private HeroKpis moneyKpis => moneyResult.Kpis;

    /// <summary>
    /// Each helper runs inside its own region, so it can number its sequence from zero without
    /// clashing with the others. The early return below skips regions 13 and 14 entirely.
    /// </summary>
    protected override void BuildRenderTree(RenderTreeBuilder builder)
    {
        builder.OpenRegion(0);
        RenderLevelHead(builder);
        builder.CloseRegion();

        builder.OpenRegion(1);
        RenderFilterBar(builder);
        builder.CloseRegion();

        builder.OpenRegion(2);
        RenderKpis(builder);
        builder.CloseRegion();

        builder.OpenRegion(3);
        RenderTrend(builder);
        builder.CloseRegion();

        builder.OpenRegion(4);
        RenderHandTypes(builder);
        builder.CloseRegion();

        builder.OpenRegion(5);
        RenderProfileHead(builder);
        builder.CloseRegion();

        // During a rebuild the profile and insights are not drawn: this notice takes their place
        // and the method returns. OnRebuildChanged redraws the page once the signal fires.
        if (Rebuild.InProgress)
        {
            builder.OpenElement(6, "div");
            builder.AddAttribute(7, "class", "panel");
            builder.OpenElement(8, "div");
            builder.AddAttribute(9, "class", "panel-body");
            builder.OpenElement(10, "p");
            builder.AddAttribute(11, "class", "muted");
            builder.AddContent(12, L["stats.updating"]);
            builder.CloseElement();
            builder.CloseElement();
            builder.CloseElement();
            return;
        }

        builder.OpenRegion(13);
        RenderProfile(builder);
        builder.CloseRegion();

        builder.OpenRegion(14);
        RenderInsights(builder);
        builder.CloseRegion();
    }

    /// <summary>Titolo della pagina e lente di livello NL.</summary>
    private void RenderLevelHead(RenderTreeBuilder b)
    {
        b.OpenElement(0, "div");
        b.AddAttribute(1, "class", "page-head");
        b.OpenElement(2, "h1");
        b.AddContent(3, L["analysis.title"]);
        b.CloseElement();

        b.OpenElement(4, "span");
        b.AddAttribute(5, "class", "level-lens");
        b.OpenElement(6, "span");
        b.AddAttribute(7, "class", "filter-bar-lbl");
        b.AddContent(8, L["analysis.level"]);
        b.CloseElement();

        b.OpenElement(9, "select");
        b.AddAttribute(10, "class", "input auto");
        // The select shows nlFilter, with an empty string selecting the all-levels option.
        // SetUpdatesAttributeName tells the renderer that the DOM value changes through the event,
        // so it does not overwrite the user's choice.
        b.AddAttribute(11, "value", BindConverter.FormatValue(nlFilter));
        // A level change goes through OnLevelChanged rather than calling Recompute directly,
        // because it also discards the hand-picked profile format.
        b.AddAttribute(12, "onchange", EventCallback.Factory.CreateBinder(this, value =>
        {
            nlFilter = value!;
            OnLevelChanged();
        }, nlFilter));
        b.SetUpdatesAttributeName("value");
        b.OpenElement(13, "option");
        // The all-levels option has an empty value. That empty string becomes nlFilter, which
        // Recompute turns into a null level.
        b.AddAttribute(14, "value");
        b.AddContent(15, L["analysis.all_levels"]);
        b.CloseElement();
        // Each level string is both the option value and its label, so the chosen text is exactly
        // what reaches AnalysisFilter and Stats.
        foreach (var level in ContextHash.NlLadder)
        {
            b.OpenElement(16, "option");
            b.AddAttribute(17, "value", level);
            b.AddContent(18, level);
            b.CloseElement();
        }
        b.CloseElement();

        b.OpenElement(19, "span");
        b.AddAttribute(20, "class", "lens-note");
        b.AddContent(21, L["analysis.lens_note"]);
        b.CloseElement();
        b.CloseElement();
        b.CloseElement();
    }

    /// <summary>Testata del trend e barra dei filtri di periodo, piattaforma e banconota.</summary>
    private void RenderFilterBar(RenderTreeBuilder b)
    {
        b.OpenElement(0, "div");
        b.AddAttribute(1, "class", "section-head first");
        b.AddAttribute(2, "id", "tut-analysis-scope");
        b.OpenElement(3, "h2");
        b.AddContent(4, L["analysis.trend.title"]);
        b.CloseElement();
        b.OpenElement(5, "span");
        b.AddAttribute(6, "class", "scope-badge period");
        b.AddContent(7, L["analysis.trend.badge"]);
        b.CloseElement();
        b.CloseElement();

        b.OpenElement(8, "div");
        b.AddAttribute(9, "class", "filter-bar");
        b.AddAttribute(10, "id", "tut-analysis-filter");

        b.OpenElement(11, "span");
        b.AddAttribute(12, "class", "filter-bar-lbl");
        b.AddContent(13, L["analysis.from"]);
        b.CloseElement();
        b.OpenElement(14, "input");
        b.AddAttribute(15, "type", "date");
        b.AddAttribute(16, "class", "input auto");
        // Dates are written and parsed as yyyy-MM-dd in the invariant culture, which is the value
        // format of HTML date inputs. The binder turns a cleared input back into null.
        b.AddAttribute(17, "value", BindConverter.FormatValue(dateFrom, "yyyy-MM-dd", CultureInfo.InvariantCulture));
        b.AddAttribute(18, "onchange", EventCallback.Factory.CreateBinder(this, value =>
        {
            dateFrom = value;
            Recompute();
        }, dateFrom, "yyyy-MM-dd", CultureInfo.InvariantCulture));
        b.SetUpdatesAttributeName("value");
        b.CloseElement();

        b.OpenElement(19, "span");
        b.AddAttribute(20, "class", "filter-bar-lbl");
        b.AddContent(21, L["analysis.to"]);
        b.CloseElement();
        b.OpenElement(22, "input");
        b.AddAttribute(23, "type", "date");
        b.AddAttribute(24, "class", "input auto");
        b.AddAttribute(25, "value", BindConverter.FormatValue(dateTo, "yyyy-MM-dd", CultureInfo.InvariantCulture));
        b.AddAttribute(26, "onchange", EventCallback.Factory.CreateBinder(this, value =>
        {
            dateTo = value;
            Recompute();
        }, dateTo, "yyyy-MM-dd", CultureInfo.InvariantCulture));
        b.SetUpdatesAttributeName("value");
        b.CloseElement();

        // RoomSelect receives the platforms found in allRows. Its ValueChanged writes
        // platformFilter and recomputes, just as the date inputs do.
        b.OpenComponent<RoomSelect>(27);
        b.AddComponentParameter(28, "Class", "input auto");
        b.AddComponentParameter(29, "Codes", (IEnumerable<string>)platforms);
        b.AddComponentParameter(30, "AllLabel", L["analysis.all_platforms"]);
        b.AddComponentParameter(31, "Value", platformFilter);
        b.AddComponentParameter(32, "ValueChanged", EventCallback.Factory.Create<string>(this, value =>
        {
            platformFilter = value;
            Recompute();
        }));
        b.CloseComponent();

        // The currency selector appears only with two or more currencies. With one currency there
        // is nothing to choose, and moneyCurrency is aligned to it in Recompute.
        if (currencies.Count > 1)
        {
            b.OpenElement(33, "span");
            b.AddAttribute(34, "class", "filter-bar-lbl");
            b.AddContent(35, L["analysis.currency"]);
            b.CloseElement();
            b.OpenElement(36, "select");
            b.AddAttribute(37, "class", "input auto");
            b.AddAttribute(38, "value", BindConverter.FormatValue(moneyCurrency));
            // Picking a currency changes moneyResult and the position blocks. The P&L and hands
            // cells and the hands counter keep reading the unrestricted kpis.
            b.AddAttribute(39, "onchange", EventCallback.Factory.CreateBinder<Currency>(this, value =>
            {
                moneyCurrency = value;
                Recompute();
            }, moneyCurrency));
            b.SetUpdatesAttributeName("value");
            foreach (var currency in currencies)
            {
                b.OpenElement(40, "option");
                b.AddAttribute(41, "value", (object)currency);
                b.AddContent(42, $"{Currencies.Code(currency)} ({Currencies.Symbol(currency)})");
                b.CloseElement();
            }
            b.CloseElement();
        }

        b.OpenElement(43, "button");
        b.AddAttribute(44, "class", "btn");
        // ResetFilters clears dates, level, platform and the chosen format, then recomputes; the
        // selected currency is kept.
        b.AddAttribute(45, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, ResetFilters));
        b.AddContent(46, L["analysis.reset"]);
        b.CloseElement();

        b.OpenElement(47, "span");
        b.AddAttribute(48, "class", "filter-bar-count");
        // The hands count comes from kpis, so it follows the period, level and platform filters
        // but not the currency selector.
        b.AddContent(49, string.Format(L["analysis.hands_in_period"], kpis.Hands));
        b.CloseElement();
        b.CloseElement();
    }

    /// <summary>Le cinque caselle dei KPI del periodo.</summary>
    private void RenderKpis(RenderTreeBuilder b)
    {
        // Five cells in a single row. Only the profit factor cell depends on the selected
        // currency, because it reads moneyKpis.
        b.OpenElement(0, "div");
        b.AddAttribute(1, "class", "statbox cols-5");
        RenderStatCell(b, "glossary.kpi.pnl", "P&L", PnlClass(kpis.Pnl), MoneyText.Signed(kpis.Pnl), L["analysis.meta.in_period"]);
        RenderStatCell(b, "glossary.kpi.winrate", "Winrate", WrClass(kpis.WinrateBb100), WinrateText(kpis.WinrateBb100), "bb/100");
        RenderStatCell(b, "glossary.kpi.profit_factor", "Profit Factor", PfClass(moneyKpis), ProfitFactorText(moneyKpis.ProfitFactor), PfMeta(moneyKpis));
        // The hand count is passed as a number and boxed into the object parameter; AddContent
        // renders it as text.
        RenderStatCell(b, "glossary.kpi.hands", L["analysis.kpi.hands"], "neutral", kpis.Hands, L["analysis.meta.in_period"]);
        RenderStatCell(b, "glossary.kpi.showdown", "Showdown", "neutral", PctText(kpis.ShowdownPct), ShowdownMeta(kpis));
        b.CloseElement();
    }

    /// <summary>Una casella KPI: etichetta col tooltip di glossario, valore tonalizzato e riga di meta.</summary>
    private void RenderStatCell(RenderTreeBuilder b, string tipKey, string label, string valueCls, object? value, string meta)
    {
        // The value parameter is object so that both preformatted strings and raw numbers can be
        // passed. valueCls is appended to the base class to tint the value.
        b.OpenElement(0, "div");
        b.AddAttribute(1, "class", "statbox-cell");
        b.OpenElement(2, "div");
        b.AddAttribute(3, "class", "statbox-label has-tip");
        b.AddAttribute(4, "title", L.Tip(tipKey));
        b.AddContent(5, label);
        b.CloseElement();
        b.OpenElement(6, "div");
        b.AddAttribute(7, "class", "statbox-value " + valueCls);
        b.AddContent(8, value);
        b.CloseElement();
        b.OpenElement(9, "div");
        b.AddAttribute(10, "class", "statbox-meta");
        b.AddContent(11, meta);
        b.CloseElement();
        b.CloseElement();
    }

    /// <summary>Curva del P&amp;L cumulativo accanto al P&amp;L per posizione, un blocco per formato.</summary>
    private void RenderTrend(RenderTreeBuilder b)
    {
        b.OpenElement(0, "div");
        b.AddAttribute(1, "class", "grid cols-2-1 fill");

        b.OpenElement(2, "div");
        b.AddAttribute(3, "class", "panel");
        b.OpenElement(4, "div");
        b.AddAttribute(5, "class", "panel-header");
        // Static suit markup goes in as raw HTML, so the entity is emitted as-is rather than
        // escaped.
        b.AddMarkupContent(6, "<span class=\"panel-header-suit\">&spades;</span>");
        b.OpenElement(7, "span");
        b.AddAttribute(8, "class", "panel-title has-tip");
        b.AddAttribute(9, "title", L.Tip("glossary.kpi.pnl_cumulative"));
        b.AddContent(10, L["analysis.panel.pnl_cumulative"]);
        b.CloseElement();
        b.OpenElement(11, "span");
        b.AddAttribute(12, "class", "panel-meta");
        b.AddContent(13, L["analysis.meta.per_day"]);
        b.CloseElement();
        b.CloseElement();
        b.OpenElement(14, "div");
        b.AddAttribute(15, "class", "panel-body chart-center");
        b.OpenComponent<LineChart>(16);
        // The curve comes from moneyResult, so it follows the selected currency. BuildXTicks reads
        // the same curve, so tick indices line up with the points.
        b.AddComponentParameter(17, "Points", moneyResult.Curve);
        b.AddComponentParameter(18, "Height", 160d);
        b.AddComponentParameter(19, "XTicks", BuildXTicks());
        b.CloseComponent();
        b.CloseElement();
        b.CloseElement();

        b.OpenElement(20, "div");
        b.AddAttribute(21, "class", "panel");
        b.OpenElement(22, "div");
        b.AddAttribute(23, "class", "panel-header");
        b.AddMarkupContent(24, "<span class=\"panel-header-suit\">&diams;</span>");
        b.OpenElement(25, "span");
        b.AddAttribute(26, "class", "panel-title");
        b.AddContent(27, L["analysis.panel.by_position"]);
        b.CloseElement();
        b.CloseElement();
        // With no position blocks at all, a single empty message replaces the folds.
        if (positionsByFormat.Count == 0)
        {
            b.OpenElement(28, "div");
            b.AddAttribute(29, "class", "panel-body");
            b.OpenElement(30, "p");
            b.AddAttribute(31, "class", "muted");
            b.AddContent(32, L["analysis.by_position.empty"]);
            b.CloseElement();
            b.CloseElement();
        }
        else
        {
            b.OpenElement(33, "div");
            b.AddAttribute(34, "class", "panel-body");
            foreach (var block in positionsByFormat)
            {
                // SetKey on the format label keeps each fold's component instance, and its state,
                // tied to its format when blocks are added, removed or reordered. Labels must be
                // distinct, because duplicate keys make the renderer throw.
                b.OpenComponent<FormatFold>(35);
                b.SetKey(block.Format.Label);
                b.AddComponentParameter(36, "Format", block.Format);
                b.AddComponentParameter(37, "ConfigKey", "ui_positions_closed_formats");
                // The title combines the table-size name of the format, its hand count and its P&L
                // per hand, all in the selected currency.
                b.AddComponentParameter(38, "Title", string.Format(L["analysis.by_position.fmt_title"], FormatNames.Tables(L, block.Format), block.Hands, MoneyText.SignedPerHand(block.Pnl, block.Hands)));
                // The lambda captures this iteration's block, so each fold renders the table of
                // its own format when it draws its child content.
                b.AddComponentParameter(39, "ChildContent", (RenderFragment)(inner => RenderPositionTable(inner, block)));
                b.CloseComponent();
            }
            b.CloseElement();
        }
        b.CloseElement();

        b.CloseElement();
    }

    /// <summary>Tabella del P&amp;L per posizione di un formato, con la barra proporzionale centrata sullo zero.</summary>
    private void RenderPositionTable(RenderTreeBuilder b, FormatPositions block)
    {
        b.OpenElement(0, "table");
        b.AddAttribute(1, "class", "data-table");
        b.OpenElement(2, "thead");
        b.OpenElement(3, "tr");
        b.AddMarkupContent(4, "<th>Pos</th>");
        b.OpenElement(5, "th");
        b.AddContent(6, L["analysis.col.distribution"]);
        b.CloseElement();
        b.AddMarkupContent(7, "<th class=\"num\">P&amp;L</th>");
        b.OpenElement(8, "th");
        b.AddAttribute(9, "class", "num");
        b.AddContent(10, L["analysis.kpi.hands"]);
        b.CloseElement();
        b.OpenElement(11, "th");
        b.AddAttribute(12, "class", "num");
        // The per-hand column header takes its currency symbol from the block's total P&L.
        b.AddContent(13, PerHandHeader(block.Pnl));
        b.CloseElement();
        b.CloseElement();
        b.CloseElement();

        b.OpenElement(14, "tbody");
        foreach (var row in block.ByPosition)
        {
            // Zero P&L counts as up, so a break-even position gets the green tone and a zero-width
            // right-growing bar.
            var up = row.Pnl.Sign >= 0;
            var tone = up ? "green" : "bordeaux";
            b.OpenElement(15, "tr");

            b.OpenElement(16, "td");
            b.AddAttribute(17, "class", "label has-tip");
            b.AddAttribute(18, "title", L.Tip(Core.Glossary.Position(row.Position)));
            b.AddContent(19, row.Position);
            b.CloseElement();

            b.OpenElement(20, "td");
            b.AddAttribute(21, "style", "width:32%");
            b.OpenElement(22, "div");
            b.AddAttribute(23, "class", "pos-bar-wrap");
            b.AddMarkupContent(24, "<div class=\"pos-bar-zero\"></div>");
            b.OpenElement(25, "div");
            b.AddAttribute(26, "class", "pos-bar-fill " + (up ? "pos" : "neg"));
            // The bar starts at the centre line: a positive value is anchored with left:50% and
            // grows right, a negative one with right:50% and grows left. PosBarWidth scales to at
            // most 50, so the largest absolute value across all formats fills exactly half the
            // track.
            b.AddAttribute(27, "style", (up ? "left" : "right") + ":50%;width:" + PosBarWidth(row.Pnl) + "%");
            b.CloseElement();
            b.CloseElement();
            b.CloseElement();

            b.OpenElement(28, "td");
            b.AddAttribute(29, "class", "num " + tone);
            b.AddContent(30, MoneyText.Signed(row.Pnl));
            b.CloseElement();

            b.OpenElement(31, "td");
            b.AddAttribute(32, "class", "num");
            b.AddContent(33, row.Hands);
            b.CloseElement();

            b.OpenElement(34, "td");
            b.AddAttribute(35, "class", "num " + tone);
            b.AddContent(36, MoneyText.SignedPerHand(row.Pnl, row.Hands));
            b.CloseElement();

            b.CloseElement();
        }
        b.CloseElement();
        b.CloseElement();
    }

    /// <summary>P&amp;L per tipo di mano, con barre relative al tipo di valore assoluto maggiore.</summary>
    private void RenderHandTypes(RenderTreeBuilder b)
    {
        b.OpenElement(0, "div");
        b.AddAttribute(1, "class", "panel mb-4");
        b.OpenElement(2, "div");
        b.AddAttribute(3, "class", "panel-header");
        b.AddMarkupContent(4, "<span class=\"panel-header-suit\">&clubs;</span>");
        b.OpenElement(5, "span");
        b.AddAttribute(6, "class", "panel-title");
        b.AddContent(7, L["analysis.panel.hand_types"]);
        b.CloseElement();
        b.CloseElement();

        b.OpenElement(8, "div");
        b.AddAttribute(9, "class", "panel-body");
        if (moneyResult.ByType.Count == 0)
        {
            b.OpenElement(10, "div");
            b.AddAttribute(11, "class", "finding-empty");
            b.AddContent(12, L["analysis.no_data_yet"]);
            b.CloseElement();
        }
        else
        {
            // The floor of 1 avoids dividing by zero when every type has zero or missing cents;
            // missing cents count as zero. For example, types at 3000 and -1200 cents give a max
            // of 3000 and widths of 100 and 40.
            var max = Math.Max(1L, moneyResult.ByType.Max(t => Math.Abs(t.Pnl.Cents ?? 0)));
            foreach (var type in moneyResult.ByType)
            {
                var tone = type.Pnl.Sign >= 0 ? "pos" : "neg";
                // The width is rounded to a whole percent, so a type below 0.5% of the largest
                // shows as an empty track.
                var width = (int)Math.Round((double)Math.Abs(type.Pnl.Cents ?? 0) / max * 100);

                b.OpenElement(13, "div");
                b.AddAttribute(14, "class", "br-row");
                b.OpenElement(15, "span");
                b.AddAttribute(16, "class", "br-label has-tip");
                b.AddAttribute(17, "title", L.Tip(Core.Glossary.HandType(type.Type)));
                b.AddContent(18, TypeLabel(type.Type));
                b.CloseElement();

                b.OpenElement(19, "div");
                b.AddAttribute(20, "class", "br-track");
                b.OpenElement(21, "div");
                b.AddAttribute(22, "class", "br-fill " + tone);
                b.AddAttribute(23, "style", "width:" + width + "%");
                b.CloseElement();
                b.CloseElement();

                b.OpenElement(24, "span");
                b.AddAttribute(25, "class", "br-val " + tone);
                b.AddContent(26, MoneyText.Signed(type.Pnl));
                b.AddContent(27, " ");
                b.OpenElement(28, "span");
                b.AddAttribute(29, "class", "count");
                b.AddContent(30, type.Hands);
                b.CloseElement();
                b.CloseElement();
                b.CloseElement();
            }
        }
        b.CloseElement();
        b.CloseElement();
    }

    /// <summary>Testata del profilo, coi tab dei formati quando ce n'è più d'uno.</summary>
    private void RenderProfileHead(RenderTreeBuilder b)
    {
        b.OpenElement(0, "div");
        b.AddAttribute(1, "class", "section-head");
        b.AddAttribute(2, "id", "tut-analysis-profile");
        b.OpenElement(3, "h2");
        b.AddContent(4, L["analysis.profile.title"]);
        b.CloseElement();
        b.OpenElement(5, "span");
        b.AddAttribute(6, "class", "scope-badge lifetime");
        b.AddContent(7, L["analysis.profile.badge"]);
        b.CloseElement();
        // Tabs appear only with more than one format and outside a rebuild. A single format needs
        // no choice, and during a rebuild heroFormats may not match the counters being rebuilt.
        if (!Rebuild.InProgress && heroFormats.Count > 1)
        {
            b.OpenElement(8, "span");
            b.AddAttribute(9, "class", "profile-formats");
            foreach (var (format, count) in heroFormats)
            {
                b.OpenElement(10, "button");
                // The highlight compares against shownFormat, not chosenFormat, so the default tab
                // is marked even when the user has not clicked any.
                b.AddAttribute(11, "class", "btn " + (format == shownFormat ? "tab-on" : ""));
                // Each button captures its own deconstructed format, and SelectFormat recomputes
                // with that format as the choice.
                b.AddAttribute(12, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => SelectFormat(format)));
                b.AddContent(13, FormatNames.Short(L, format));
                b.AddContent(14, " · ");
                b.AddContent(15, string.Format(L["opponents.count_hands"], count));
                b.CloseElement();
            }
            b.CloseElement();
        }
        b.CloseElement();
    }

    /// <summary>Radar col profilo sintetico, e tabella di giudizio delle statistiche dell'hero.</summary>
    private void RenderProfile(RenderTreeBuilder b)
    {
        b.OpenElement(0, "div");
        b.AddAttribute(1, "class", "grid cols-1-1");

        b.OpenElement(2, "div");
        b.AddAttribute(3, "class", "panel");
        b.OpenElement(4, "div");
        b.AddAttribute(5, "class", "panel-header");
        b.AddMarkupContent(6, "<span class=\"panel-header-suit r\">&hearts;</span>");
        b.OpenElement(7, "span");
        b.AddAttribute(8, "class", "panel-title");
        b.AddContent(9, L["analysis.panel.radar"]);
        b.CloseElement();
        b.OpenElement(10, "span");
        b.AddAttribute(11, "class", "panel-meta");
        // The meta line shows only the level, because the profile reads lifetime counters filtered
        // by level alone, not by dates or platform.
        b.AddContent(12, string.IsNullOrEmpty(nlFilter) ? L["analysis.all_levels_lc"] : nlFilter);
        b.CloseElement();
        b.CloseElement();

        b.OpenElement(13, "div");
        b.AddAttribute(14, "class", "panel-body radar-body");
        // When the shown format has no profile, a message naming the format replaces both the chip
        // and the radar.
        if (SilentFormat is { } silent)
        {
            b.OpenElement(15, "p");
            b.AddAttribute(16, "class", "muted");
            b.AddContent(17, FormatNames.NoThresholds(L, silent));
            b.CloseElement();
        }
        else
        {
            b.OpenElement(18, "div");
            b.AddAttribute(19, "class", "profile-chip profile-chip-overlay");
            b.OpenElement(20, "span");
            b.AddAttribute(21, "class", "profile-chip-label");
            b.AddContent(22, L["analysis.profile.chip"]);
            b.CloseElement();
            b.OpenElement(23, "span");
            b.AddAttribute(24, "class", "profile-chip-tag " + GradeCls(profile.Cls));
            b.AddContent(25, profile.Tag);
            b.CloseElement();
            b.OpenElement(26, "span");
            b.AddAttribute(27, "class", "profile-chip-note");
            // The profile note is a localization code plus arguments, formatted here.
            b.AddContent(28, L.Format(profile.NoteCode, profile.NoteArgs));
            b.CloseElement();
            b.CloseElement();
            b.OpenComponent<RadarChart>(29);
            b.AddComponentParameter(30, "Axes", radar);
            b.CloseComponent();
        }
        b.CloseElement();
        b.CloseElement();

        b.OpenElement(31, "div");
        b.AddAttribute(32, "class", "panel");
        b.OpenElement(33, "div");
        b.AddAttribute(34, "class", "panel-header");
        b.AddMarkupContent(35, "<span class=\"panel-header-suit r\">&hearts;</span>");
        b.OpenElement(36, "span");
        b.AddAttribute(37, "class", "panel-title");
        b.AddContent(38, L["analysis.panel.hero_stats"]);
        b.CloseElement();
        b.OpenElement(39, "span");
        b.AddAttribute(40, "class", "panel-meta");
        // The badge colour follows the sample weight that HeroGrading.Reliability derived from the
        // VPIP opportunities.
        b.AddAttribute(41, "style", "color:" + WeightColor(reliability.Weight));
        b.AddContent(42, L.Format(reliability.Code, reliability.Args));
        b.CloseElement();
        b.CloseElement();

        b.OpenElement(43, "table");
        b.AddAttribute(44, "class", "data-table");
        b.OpenElement(45, "thead");
        b.OpenElement(46, "tr");
        b.OpenElement(47, "th");
        b.AddContent(48, L["analysis.col.stat"]);
        b.CloseElement();
        b.OpenElement(49, "th");
        b.AddAttribute(50, "class", "num");
        b.AddContent(51, L["analysis.col.value"]);
        b.CloseElement();
        b.OpenElement(52, "th");
        b.AddAttribute(53, "class", "num");
        b.AddContent(54, L["analysis.col.opportunities"]);
        b.CloseElement();
        b.OpenElement(55, "th");
        b.AddAttribute(56, "class", "num");
        b.AddContent(57, L["analysis.col.status"]);
        b.CloseElement();
        b.CloseElement();
        b.CloseElement();

        b.OpenElement(58, "tbody");
        // Table rows come from HeroGrading.BuildTable for the shown format; with no format they
        // are built from empty counters.
        foreach (var row in heroTable)
        {
            b.OpenElement(59, "tr");
            b.OpenElement(60, "td");
            b.AddAttribute(61, "class", "label has-tip");
            b.AddAttribute(62, "title", L.Tip(Core.Glossary.Metric(row.Code)));
            b.AddContent(63, row.Label);
            b.CloseElement();

            b.OpenElement(64, "td");
            // The cell tone depends on the row's opportunities (see RowCls), and the tooltip gives
            // the reliability band and opportunity count.
            b.AddAttribute(65, "class", "num " + RowCls(row));
            b.AddAttribute(66, "title", Reliability(row));
            // A missing percentage prints "-". Otherwise it is rounded half away from zero, so
            // 12.5 prints as 13%.
            b.AddContent(67, row.Pct is null ? "-" : Round(row.Pct.Value) + "%");
            b.CloseElement();

            b.OpenElement(68, "td");
            b.AddAttribute(69, "class", "opp-count");
            b.AddAttribute(70, "title", Reliability(row));
            // Zero opportunities print a dash instead of 0, matching the dash used for a missing
            // value.
            b.AddContent(71, row.Opp > 0 ? row.Opp.ToString() : "—");
            b.CloseElement();

            b.OpenElement(72, "td");
            b.AddAttribute(73, "class", "num");
            // An empty status prints a dash so the column never shows a blank cell.
            b.AddContent(74, string.IsNullOrEmpty(row.Status) ? "—" : row.Status);
            b.CloseElement();
            b.CloseElement();
        }
        b.CloseElement();
        b.CloseElement();
        b.CloseElement();

        b.CloseElement();
    }

    /// <summary>Leak, punti di forza e consigli sull'hero nel formato mostrato.</summary>
    private void RenderInsights(RenderTreeBuilder b)
    {
        // Leaks and strengths share one two-column grid, opened only if at least one of them is
        // shown. A silent format with no items hides that panel altogether.
        var showLeaks = ShowsPanel(insights.Leaks.Count);
        var showStrengths = ShowsPanel(insights.Strengths.Count);
        if (showLeaks || showStrengths)
        {
            b.OpenElement(0, "div");
            b.AddAttribute(1, "class", "grid cols-1-1");
            if (showLeaks)
            {
                b.OpenRegion(2);
                // Each panel sits in its own region because RenderFindingsPanel numbers its
                // sequence from zero on every call.
                RenderFindingsPanel(b, "<span class=\"panel-header-suit r\">&clubs;</span>", "analysis.panel.leaks", "color:var(--bordeaux)",
                    "analysis.count.problems", "analysis.leaks.empty", insights.Leaks.Count, i => FindingRow(i, insights.Leaks[i], "neg"));
                b.CloseRegion();
            }
            if (showStrengths)
            {
                b.OpenRegion(3);
                RenderFindingsPanel(b, "<span class=\"panel-header-suit\">&spades;</span>", "analysis.panel.strengths", "color:var(--green-deep)",
                    "analysis.count.ok", "analysis.strengths.empty", insights.Strengths.Count, i => FindingRow(i, insights.Strengths[i], "pos"));
                b.CloseRegion();
            }
            b.CloseElement();
        }

        if (ShowsPanel(insights.Tips.Count))
        {
            b.OpenRegion(4);
            // Tips pass no title style, so their title keeps the default colour.
            RenderFindingsPanel(b, "<span class=\"panel-header-suit\">&diams;</span>", "analysis.panel.tips", null,
                "analysis.count.tips", "analysis.tips.empty", insights.Tips.Count, i => TipRow(i, insights.Tips[i]));
            b.CloseRegion();
        }
    }

    /// <summary>Pannello di una lista di spiegazioni: testata col conteggio, e le righe o il messaggio di lista vuota.</summary>
    private void RenderFindingsPanel(RenderTreeBuilder b, string suitMarkup, string titleKey, string? titleStyle,
        string countWordKey, string emptyKey, int count, Func<int, RenderFragment> row)
    {
        b.OpenElement(0, "div");
        b.AddAttribute(1, "class", "panel");
        b.OpenElement(2, "div");
        b.AddAttribute(3, "class", "panel-header");
        b.AddMarkupContent(4, suitMarkup);
        b.OpenElement(5, "span");
        b.AddAttribute(6, "class", "panel-title");
        // The style attribute is added only when a title style is given.
        if (titleStyle is not null) b.AddAttribute(7, "style", titleStyle);
        b.AddContent(8, L[titleKey]);
        b.CloseElement();
        b.OpenElement(9, "span");
        b.AddAttribute(10, "class", "panel-meta");
        // CountLabel returns an empty string for zero, so an empty panel shows no count in its
        // header.
        b.AddContent(11, CountLabel(count, L[countWordKey]));
        b.CloseElement();
        b.CloseElement();

        b.OpenElement(12, "div");
        b.AddAttribute(13, "class", "findings");
        if (count == 0)
        {
            b.OpenElement(14, "div");
            b.AddAttribute(15, "class", "finding-empty");
            b.AddContent(16, L[emptyKey]);
            b.CloseElement();
        }
        else
        {
            // Rows come from the caller's delegate by index, so this method works the same for
            // insight items and plain tips.
            for (var i = 0; i < count; i++)
                b.AddContent(17, row(i));
        }
        b.CloseElement();
        b.CloseElement();
    }

    /// <summary>
    /// LoadRows must come before Recompute, because Recompute reads allRows. The subscription is
    /// removed again in Dispose.
    /// </summary>
    protected override void OnInitialized()
    {
        LoadRows();
        Recompute();
        Rebuild.Changed += OnRebuildChanged;   // i dati arrivano quando il motore ha finito
    }

    /// <summary>A rebuild finito gli esiti sono nuovi: si rileggono, si ricalcola, si ridisegna.</summary>
    private void OnRebuildChanged() => InvokeAsync(() =>
    {
        // InvokeAsync runs the reload on the component's dispatcher, whichever thread raises
        // Changed. StateHasChanged is required because no UI event triggered this redraw.
        LoadRows();
        Recompute();
        StateHasChanged();
    });

    /// <summary>Rilegge gli esiti dell'hero e le piattaforme in essi presenti.</summary>
    private void LoadRows()
    {
        // The rows are materialized once into a list, so the repeated Compute calls in Recompute
        // share a single snapshot until the next rebuild.
        allRows = Hands.ListHeroResults().ToList();
        platforms = allRows.Select(r => r.Platform).Distinct().ToArray();
    }

    /// <summary>
    /// Removing the handler stops the event from holding this component and running reloads and
    /// redraws after it is gone.
    /// </summary>
    public void Dispose()
    {
        Rebuild.Changed -= OnRebuildChanged;
    }

    /// <summary>Ricalcola risultati e statistiche a ogni cambio del filtro.</summary>
    private void Recompute()
    {
        // Empty filters become null so AnalysisFilter receives an open level or platform rather
        // than an empty string.
        var nl = string.IsNullOrEmpty(nlFilter) ? null : nlFilter;
        var filter = new AnalysisFilter(dateFrom, dateTo, nl, string.IsNullOrEmpty(platformFilter) ? null : platformFilter);

        // The first compute has no currency restriction; its KPIs feed the hands count and the
        // P&L, winrate and showdown cells.
        result = HeroAnalysis.Compute(allRows, filter);

        // Present currencies are taken from the unrestricted P&L. With none present, moneyCurrency
        // keeps its previous value untouched.
        currencies = result.Kpis.Pnl.PresentCurrencies;
        if (currencies.Count > 0 && !currencies.Contains(moneyCurrency)) moneyCurrency = currencies[0];   // il selettore si riallinea a una banconota presente
        var moneyFilter = currencies.Count > 1 ? filter with { Currency = moneyCurrency } : filter;   // una sola banconota: i risultati già c'erano
        // With two currencies, for example euro and dollar rows in the period, a second Compute
        // restricts to the selected one. Otherwise result is reused as is.
        moneyResult = currencies.Count > 1 ? HeroAnalysis.Compute(allRows, moneyFilter) : result;
        // Position blocks always use moneyFilter. posAbsMax then takes the largest absolute cents
        // over every position of every block, or 1 when there are none.
        positionsByFormat = HeroAnalysis.PositionsByFormat(allRows, moneyFilter);
        // Barre proporzionali: max |P&L| per posizione tra tutti i formati.
        posAbsMax = positionsByFormat.SelectMany(b => b.ByPosition).Select(p => Math.Abs((double)(p.Pnl.Cents ?? 0))).DefaultIfEmpty(1).Max();

        // Il profilo guarda l'intero storico del livello, non il periodo filtrato.
        heroFormats = Stats.HeroFormats(nl);

        // Il formato scelto a mano vale finché è tra quelli presenti; altrimenti il primo.
        shownFormat = chosenFormat is { } chosen && heroFormats.Any(f => f.Format == chosen) ? chosen : heroFormats.Count > 0 ? heroFormats[0].Format : null;
        // Counters come for the shown format at the level only, covering the whole history. With
        // no format, empty counters stand in, and every later step builds its empty state from
        // them.
        hero = shownFormat is { } f ? Stats.HeroIn(f, nl) : new FormatCounters(null, NoCounters);
        heroStats = hero.Counters;
        radar = HeroRadar.Build(hero);
        // The profile is graded from the counters' profile together with the VPIP and PFR
        // percentages. Either percentage is null when its spot has no opportunities.
        profile = HeroGrading.Profile(hero.Profile, PctNum("VPIP"), PctNum("PFR"));
        heroTable = HeroGrading.BuildTable(hero);
        // Sample is the VPIP opportunity count, or 0 without a VPIP counter.
        reliability = HeroGrading.Reliability(Sample);

        // With no format to describe there are no insights. The early return also skips the
        // lifetime compute below.
        if (shownFormat is null) { insights = new(Array.Empty<InsightItem>(), Array.Empty<InsightItem>(), Array.Empty<LocalizedText>()); return; }
        var heroFilter = new AnalysisFilter(null, null, nl, null, Format: shownFormat);   // stesso formato: esiti e P&L vanno riferiti a ciò che si descrive
        // This filter has no dates or platform, so the hand count and positions given to the
        // insights cover the same lifetime scope as the counters.
        var heroResult = HeroAnalysis.Compute(allRows, heroFilter);
        var money = heroResult.Kpis.Pnl.PresentCurrencies;
        // Position P&L is narrowed to one currency when the lifetime rows span several. It prefers
        // the page's selected currency, and otherwise uses the first present: a page on dollars
        // with a format played only in euros uses euros.
        var heroByPosition = (money.Count > 1 ? HeroAnalysis.Compute(allRows, heroFilter with { Currency = money.Contains(moneyCurrency) ? moneyCurrency : money[0] }) : heroResult).ByPosition;
        insights = HeroInsights.Build(heroResult.Kpis.Hands, hero, heroByPosition);
    }

    /// <summary>Cambio di livello NL: il formato scelto a mano si scarta, e si torna a quello predefinito.</summary>
    private void OnLevelChanged()
    {
        // Clearing the choice before recomputing lets shownFormat fall back to the first format at
        // the new level.
        chosenFormat = null;
        Recompute();
    }

    /// <summary>Mostra il formato scelto nel suo tab.</summary>
    private void SelectFormat(HandFormat format)
    {
        // A format that disappears later is ignored by Recompute, which falls back to the first
        // format. The period results are recomputed too, though they do not depend on the format.
        chosenFormat = format;
        Recompute();
    }

    /// <summary>Il formato mostrato quando per esso non c'è un profilo; null altrimenti.</summary>
    private HandFormat? SilentFormat => shownFormat is { } f && hero.Profile is null ? f : null;

    /// <summary>Un pannello di sintesi si mostra se il formato ha un profilo, o se ha voci da dire.</summary>
    private bool ShowsPanel(int items) => SilentFormat is null || items > 0;

    /// <summary>
    /// Resetting clears every filter and the chosen format but leaves moneyCurrency alone.
    /// Recompute keeps it if it is still present, and otherwise realigns it to the first.
    /// </summary>
    private void ResetFilters()
    {
        dateFrom = null;
        dateTo = null;
        nlFilter = "";
        platformFilter = "";
        chosenFormat = null;
        Recompute();
    }

    /// <summary>Percentuale dell'hero su uno spot; null senza occasioni.</summary>
    private double? PctNum(string code) =>
        heroStats.TryGetValue(code, out var c) && c.Opp > 0 ? 100.0 * c.Num / c.Opp : null;

    /// <summary>Sample = VPIP.Opp: le occasioni dello spot che regge il campione del profilo.</summary>
    private int Sample => heroStats.TryGetValue("VPIP", out var c) ? c.Opp : 0;

    /// <summary>
    /// Rounds half away from zero, so 12.5 becomes 13 and -12.5 becomes -13, rather than rounding
    /// to the even neighbour.
    /// </summary>
    private static int Round(double p) => (int)Math.Round(p, MidpointRounding.AwayFromZero);

    /// <summary>Tonalità della cella stat, data solo quando il campione regge e indebolita quando regge poco.</summary>
    private static string RowCls(HeroStatRow row) =>
        row.Pct is null ? "" : ((StatReliability.HasTone(row.Opp, false) ? GradeCls(row.Grade) : "") + " " + ReliabilityText.WeakClass(row.Opp, false)).Trim();

    /// <summary>Testo del tooltip di affidabilità sulla cella stat.</summary>
    private string Reliability(HeroStatRow row) => row.Opp == 0 ? L["rel.none"] : string.Format(L["rel.detail"], L[ReliabilityText.BandKey(StatReliability.Band(row.Opp, false))], row.Opp);

    /// <summary>Tonalità CSS di un giudizio della tabella di valutazione.</summary>
    private static string GradeCls(StatGrade g) => g switch { StatGrade.Good => "green", StatGrade.Bad => "bordeaux", _ => "" };

    /// <summary>Colore del badge di affidabilità nella testata.</summary>
    private static string WeightColor(SampleWeight w) => w switch
    {
        SampleWeight.Full => "var(--green)",
        SampleWeight.Partial => "var(--amber)",
        SampleWeight.Insufficient => "var(--bordeaux)",
        _ => "var(--text3)",
    };

    /// <summary>Larghezza percentuale della barra sul massimo, centesimi sopra centesimi.</summary>
    private string PosBarWidth(Money pnl)
    {
        // The guard keeps the divisor positive even though Recompute already substitutes 1 for an
        // empty list. With posAbsMax at 20000 cents, a row at -5000 gives 5000 / 20000 * 50 =
        // 12.5, printed "12.5" with a dot whatever the culture.
        var denom = posAbsMax <= 0 ? 1.0 : posAbsMax;
        return (Math.Abs(pnl.Cents ?? 0) / denom * 50).ToString("0.#", CultureInfo.InvariantCulture);
    }

    /// <summary>Intestazione della colonna per-mano: il simbolo della banconota seguito da "/m".</summary>
    private static string PerHandHeader(Money pnl) => $"{MoneyText.Symbol(pnl)}/m";

    /// <summary>Etichette sparse dell'asse X: una ogni ceil(n/10) giorni, più l'ultimo giorno.</summary>
    private IReadOnlyList<(int Index, string Text)>? BuildXTicks()
    {
        // With no points, null is returned rather than an empty list, so LineChart receives no
        // ticks.
        var curve = moneyResult.Curve;
        if (curve.Count == 0) return null;
        // The step keeps about ten labels. For 25 days the step is ceil(2.5) = 3, labelling
        // indices 0, 3, …, 24; for 5 days the step is 1 and every day is labelled.
        var step = Math.Max(1, (int)Math.Ceiling(curve.Count / 10.0));
        var ticks = new List<(int, string)>(curve.Count);
        for (var i = 0; i < curve.Count; i++)
        {
            // The last day is always labelled, even off-step: with 23 days and step 3, index 22
            // gets a label next to index 21.
            var show = i % step == 0 || i == curve.Count - 1;
            ticks.Add((i, show ? curve[i].Day.ToString("dd/MM", CultureInfo.InvariantCulture) : ""));
        }
        return ticks;
    }

    /// <summary>Tonalità della cella P&amp;L: positivo, negativo, o assente.</summary>
    private static string PnlClass(Money pnl) => pnl.Sign > 0 ? "pos" : pnl.Sign < 0 ? "neg" : "neutral";

    /// <summary>Win-rate positivo, negativo, o assente.</summary>
    private static string WrClass(double? wr) => wr > 0 ? "pos" : wr < 0 ? "neg" : "neutral";

    /// <summary>Winrate in bb/100 al decimo, "-" se assente.</summary>
    private static string WinrateText(double? wr) => wr?.ToString("0.0", CultureInfo.InvariantCulture) ?? "-";

    /// <summary>Profit factor al centesimo, ∞ se non si è perso mai.</summary>
    private static string ProfitFactorText(double? pf) => pf is null ? "-" : double.IsPositiveInfinity(pf.Value) ? "∞" : pf.Value.ToString("0.00", CultureInfo.InvariantCulture);

    /// <summary>Tonalità del profit factor: verde da 1,4 in su, giallo da 1, rosso sotto, neutra senza dato.</summary>
    private static string PfClass(HeroKpis k)
    {
        if (k.Hands == 0 || k.ProfitFactor is not { } pf) return "neutral";   // assente è il "-" pieno: niente tonalità, come le altre caselle in assenza di dato
        // Infinity, meaning nothing was lost, counts as positive. For example, 1.4 is green, 1.2
        // amber and 0.8 red.
        return double.IsPositiveInfinity(pf) || pf >= 1.4 ? "pos" : pf >= 1 ? "amber" : "neg";
    }

    /// <summary>Meta del profit factor: vinto e perso, e senza mani il testo di casella vuota.
    ///
    /// Le parti non bastano da sole, perché "0 / 0" si leggerebbe come un dato.</summary>
    private string PfMeta(HeroKpis k) => k.Hands != 0 ? $"{MoneyText.Whole(k.Wins)} / {MoneyText.Whole(k.Losses)}" : L["analysis.pf_meta_empty"];

    /// <summary>Meta dello showdown: la parte vinta all'unità, o il testo vuoto se nessuna mano vi è arrivata.</summary>
    private string ShowdownMeta(HeroKpis k) => k.ShowdownWonPct is { } p ? string.Format(L["analysis.sd_meta_won"], Math.Round(p, MidpointRounding.AwayFromZero).ToString("0", CultureInfo.InvariantCulture)) : L["analysis.sd_meta_empty"];

    /// <summary>Percentuale intera arrotondata, "-" se assente.</summary>
    private static string PctText(double? p) => p is null ? "-" : Math.Round(p.Value, MidpointRounding.AwayFromZero).ToString("0", CultureInfo.InvariantCulture) + "%";

    /// <summary>Etichetta di un tipo di mano.</summary>
    private static string TypeLabel(HeroHandType t) => t switch
    {
        HeroHandType.Value => "Value",
        HeroHandType.Bluff => "Bluff",
        HeroHandType.SemiBluff => "Semi-bluff",
        HeroHandType.FoldPre => "Fold pre",
        HeroHandType.CallDown => "Call down",
        HeroHandType.Cooler => "Cooler",
        _ => t.ToString(),
    };

    /// <summary>Conteggio seguito dalla parola, assente se il gruppo è vuoto.</summary>
    private static string CountLabel(int count, string word) => count > 0 ? $"{count} {word}" : "";

    /// <summary>Numero a due cifre della lista di spiegazione ("01", "02", ...).</summary>
    private static string Num(int i) => (i + 1).ToString("00", CultureInfo.InvariantCulture);

    /// <summary>Riga di spiegazione di un insight: titolo e, se c'è, dettaglio.</summary>
    private RenderFragment FindingRow(int i, InsightItem it, string markerCls) => b =>
    {
        // Rows are numbered from "01" by position in the list; markerCls gives the tone, neg for
        // leaks and pos for strengths.
        b.OpenElement(0, "div");
        b.AddAttribute(1, "class", "finding");
        b.OpenElement(2, "span");
        b.AddAttribute(3, "class", "finding-marker " + markerCls);
        b.AddContent(4, Num(i));
        b.CloseElement();
        b.OpenElement(5, "div");
        b.AddAttribute(6, "class", "finding-content");
        b.OpenElement(7, "strong");
        b.AddContent(8, L.Format(it.HeadlineKey, it.Args));
        b.CloseElement();
        // The detail is optional: if its formatted text is empty, the meta line is left out
        // entirely.
        var meta = L.Format(it.DetailKey, it.Args);
        if (!string.IsNullOrEmpty(meta))
        {
            b.OpenElement(9, "div");
            b.AddAttribute(10, "class", "finding-meta");
            b.AddContent(11, meta);
            b.CloseElement();
        }
        b.CloseElement();
        b.CloseElement();
    };

    /// <summary>Riga di spiegazione per i testi non strutturati in chiave.</summary>
    private RenderFragment TipRow(int i, LocalizedText tip) => b =>
    {
        // Tips carry their own localized text instead of a headline and detail key pair, so only
        // the bold line is rendered.
        b.OpenElement(0, "div");
        b.AddAttribute(1, "class", "finding");
        b.OpenElement(2, "span");
        b.AddAttribute(3, "class", "finding-marker tip");
        b.AddContent(4, Num(i));
        b.CloseElement();
        b.OpenElement(5, "div");
        b.AddAttribute(6, "class", "finding-content");
        b.OpenElement(7, "strong");
        b.AddContent(8, L.Format(tip));
        b.CloseElement();
        b.CloseElement();
        b.CloseElement();
    };
}
