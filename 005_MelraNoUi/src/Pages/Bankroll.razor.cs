/*
 * Renders the bankroll page. It shows overall totals and yield, a balance chart, per-room
 * breakdowns with a box for the real balance and a snapshot button, stake advice, and a filterable
 * register of movements with add, edit and delete dialogs. Reload reads movements, hero results
 * and snapshots from the repositories and builds the overview. It then rebuilds the chart, the
 * advice and the filtered list, and it must run in that order because the last three read
 * overview.Rooms. Each bound property setter rebuilds only its own section. Room selectors share
 * one value scheme: "" means all rooms, AllInPrefix plus a currency code means every room in that
 * currency, and anything else is a single platform code.
 */
using System.Globalization;
using System.Net;
using MelraNo.Core.Bankroll;
using MelraNo.Core.Hands;
using MelraNo.Core.Localization;
using MelraNo.Core.Players;
using MelraNo.Data;
using MelraNo.Ui.Components;
using MelraNo.Ui.Localization;
using Microsoft.AspNetCore.Components.Rendering;
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Web;

namespace MelraNo.Ui.Pages;

/// <summary>
/// The class implements IDisposable so the handler that OnInitialized attaches to Rebuild.Changed
/// can be detached again. While attached, the event holds a delegate bound to this instance and
/// keeps calling into it.
/// </summary>
[Microsoft.AspNetCore.Components.Route("/bankroll")]
public class Bankroll
    : global::Microsoft.AspNetCore.Components.ComponentBase
    , IDisposable
{
    /// <summary>
    /// Marks a selector value that means all rooms in one currency. AllRoomsOptions builds such a
    /// value as this prefix plus Currencies.Code(c), and GroupCurrency strips the prefix to get the
    /// currency back.
    /// </summary>
    private const string AllInPrefix = "*";

    /// <summary>
    /// Sets the order of the type filter options in the register. Each value is compared against
    /// BankrollMovement.MovementType and mapped to a label by TypeLabel.
    /// </summary>
    private static readonly string[] Types = { "initial", "deposit", "withdrawal", "bonus", "rakeback" };
    /// <summary>
    /// Used where text must not follow the user's culture: winrate digits, yield percentages and
    /// chart tick labels, so the decimal separator stays a dot.
    /// </summary>
    private static readonly CultureInfo Inv = CultureInfo.InvariantCulture;

    /// <summary>
    /// L resolves localization keys. Rebuild reports whether a stats rebuild is running and raises
    /// Changed. Stats is passed straight to the advice builder. Hands supplies the hero's hand
    /// results. Bank stores movements and snapshots.
    /// </summary>
    [Inject] private ILocalizer L { get; set; } = default!;
    [Inject] private StatsRebuildStatus Rebuild { get; set; } = default!;
    [Inject] private StatsRepository Stats { get; set; } = default!;
    [Inject] private HandsRepository Hands { get; set; } = default!;
    [Inject] private BankrollRepository Bank { get; set; } = default!;

    /// <summary>
    /// Every movement returned by Bank, unfiltered. It is the source for the register filter, the
    /// room option list, the allowed types in the dialog and the checks in Submit, and it is
    /// replaced only by Reload.
    /// </summary>
    private List<BankrollMovement> all = new();
    /// <summary>
    /// The subset of all that the register shows, sorted newest first by ApplyFilters. Its count is
    /// shown in the register header.
    /// </summary>
    private List<BankrollMovement> filtered = new();
    /// <summary>
    /// Starts as an empty overview with zero totals so that Rooms, Total and the other members are
    /// never null when read. Reload replaces it.
    /// </summary>
    private BankrollOverviewResult overview = new(Array.Empty<BankrollRoomView>(), Money.Zero, Money.Zero, Money.Zero);
    private List<PnlPoint> chartPoints = new();
    /// <summary>
    /// Each tick pairs an index into chartPoints with a day label. BuildChart shifts the index by
    /// one when it adds the leading zero point.
    /// </summary>
    private List<(int, string)> chartXTicks = new();
    /// <summary>
    /// The chart scope in the room selector scheme. BuildChart normalizes it against the options
    /// currently offered before using it.
    /// </summary>
    private string chartPlatform = "";
    /// <summary>
    /// Number of days shown on the chart, taken from the period select: 0 means all time, otherwise
    /// 7, 30 or 90.
    /// </summary>
    private int chartWindow;
    /// <summary>
    /// The real balance typed per platform code, compared ordinally. A null value means the text
    /// could not be parsed, and an absent key means nothing was entered. Reload only fills keys
    /// that are missing, so typed values survive a reload.
    /// </summary>
    private readonly Dictionary<string, decimal?> reconInput = new(StringComparer.Ordinal);
    /// <summary>
    /// The hero's hand results. They feed both the poker part of the chart and the advice, and are
    /// refreshed by Reload and OnRebuildChanged.
    /// </summary>
    private List<HeroResultRow> heroResults = new();
    /// <summary>
    /// The advice scope, using the same value scheme as chartPlatform and normalized by
    /// BuildAdvice.
    /// </summary>
    private string advPlatform = "";
    private FormatAdviceSet advice = new(Array.Empty<FormatAdvice>(), Array.Empty<LocalizedText>());
    /// <summary>
    /// The currency used to format the 500 amount in the advice note. It falls back to the default
    /// Currency when the chosen bankroll has no single currency.
    /// </summary>
    private Currency adviceCurrency;
    /// <summary>
    /// Register filters. An empty string or null means no filter on that field, and all four are
    /// passed to BankrollMath.FilterMovements.
    /// </summary>
    private string roomFilter = "";
    private string typeFilter = "";
    private DateOnly? dateFrom;
    private DateOnly? dateTo;
    /// <summary>
    /// Dialog state. editingId is null when adding and holds the movement id when editing.
    /// amountDraft is always a positive magnitude, and Submit applies the sign for withdrawals.
    /// feedback holds the last validation message.
    /// </summary>
    private bool modalOpen;
    private string? editingId;
    private string roomDraft = "";
    private string typeDraft = "deposit";
    private decimal amountDraft;
    private DateOnly dateDraft = DateOnly.FromDateTime(DateTime.Today);
    private string noteDraft = "";
    private string? feedback;
    /// <summary>
    /// When not null, the delete confirmation is shown for this movement. Deletion only happens in
    /// ConfirmDelete.
    /// </summary>
    private BankrollMovement? askDelete;

    /// <summary>
    /// Builds the page in a fixed order: header, overview and chart, rooms, advice, register, and
    /// last the add/edit dialog and the delete dialog when open. Each sequence number is a constant
    /// tied to its position in this method, so Blazor's diff can match elements across renders.
    /// Loops reuse the same numbers on every iteration.
    /// </summary>
    protected override void BuildRenderTree(RenderTreeBuilder __builder)
    {
        __builder.OpenElement(0, "div");
        __builder.AddAttribute(1, "class", "page-head");
        __builder.OpenElement(2, "h1");
        __builder.AddContent(3, L["bankroll.title"]);
        __builder.CloseElement();
        __builder.AddMarkupContent(4, "\r\n    ");
        // The add button is passed to PaidAction as its ChildContent. Clicking it calls
        // OpenModal(null), which starts an empty draft.
        __builder.OpenComponent<PaidAction>(5);
        __builder.AddAttribute(6, "ChildContent", (RenderFragment)(__builder2 =>
        {
            __builder2.OpenElement(7, "button");
            __builder2.AddAttribute(8, "class", "btn primary");
            __builder2.AddAttribute(9, "id", "tut-bankroll-add");
            __builder2.AddAttribute(10, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => OpenModal(null)));
            __builder2.AddContent(11, L["bankroll.add_movement"]);
            __builder2.CloseElement();
        }));
        __builder.CloseComponent();
        __builder.CloseElement();
        __builder.AddMarkupContent(12, "\r\n\r\n");

        __builder.OpenElement(13, "div");
        __builder.AddAttribute(14, "class", "bk-top mb-4");
        __builder.OpenElement(15, "div");
        __builder.AddAttribute(16, "class", "panel");
        __builder.OpenElement(17, "div");
        __builder.AddAttribute(18, "class", "panel-header");
        __builder.AddMarkupContent(19, "<span class=\"panel-header-suit\">&spades;</span>\r\n            ");
        __builder.OpenElement(20, "span");
        __builder.AddAttribute(21, "class", "panel-title");
        __builder.AddContent(22, L["bankroll.overview.title"]);
        __builder.CloseElement();
        __builder.AddMarkupContent(23, "\r\n            ");
        __builder.OpenElement(24, "span");
        __builder.AddAttribute(25, "class", "panel-meta");
        // The meta text gets the room count and the distinct currency codes joined by
        // CurrencyCodes, for example two rooms in one currency.
        __builder.AddContent(26, string.Format(L["bankroll.overview.meta"], overview.Rooms.Count, CurrencyCodes()));
        __builder.CloseElement();
        __builder.CloseElement();
        __builder.AddMarkupContent(27, "\r\n        ");
        __builder.OpenElement(28, "div");
        __builder.AddAttribute(29, "class", "panel-body bk-pano-body");
        __builder.OpenElement(30, "div");
        __builder.AddAttribute(31, "class", "bk-hero");
        __builder.OpenElement(32, "div");
        __builder.AddAttribute(33, "class", "bk-hero-label");
        __builder.AddContent(34, L["bankroll.overview.total"]);
        __builder.CloseElement();
        __builder.AddMarkupContent(35, "\r\n                ");
        __builder.OpenElement(36, "div");
        __builder.AddAttribute(37, "class", "bk-hero-value");
        // The total is formatted with Plain, without a sign, while the poker result below uses
        // Signed so losses and wins read differently.
        __builder.AddContent(38, MoneyText.Plain(overview.Total));
        __builder.CloseElement();
        __builder.CloseElement();
        __builder.AddMarkupContent(39, "\r\n            ");
        __builder.OpenElement(40, "div");
        __builder.AddAttribute(41, "class", "bk-overview-kpis");
        __builder.OpenElement(42, "div");
        __builder.OpenElement(43, "div");
        __builder.AddAttribute(44, "class", "statbox-label");
        __builder.AddContent(45, L["bankroll.overview.funds"]);
        __builder.CloseElement();
        __builder.AddMarkupContent(46, "\r\n                    ");
        __builder.OpenElement(47, "div");
        __builder.AddAttribute(48, "class", "statbox-value");
        __builder.AddContent(49, MoneyText.Plain(overview.TotalFunds));
        __builder.CloseElement();
        __builder.CloseElement();
        __builder.AddMarkupContent(50, "\r\n                ");
        __builder.OpenElement(51, "div");
        __builder.OpenElement(52, "div");
        __builder.AddAttribute(53, "class", "statbox-label");
        __builder.AddContent(54, L["bankroll.overview.poker"]);
        __builder.CloseElement();
        __builder.AddMarkupContent(55, "\r\n                    ");
        __builder.OpenElement(56, "div");
        __builder.AddAttribute(57, "class", "statbox-value " + NumCls(overview.TotalPoker));
        __builder.AddContent(58, MoneyText.Signed(overview.TotalPoker));
        __builder.CloseElement();
        __builder.CloseElement();
        __builder.AddMarkupContent(59, "\r\n                ");
        __builder.OpenElement(60, "div");
        __builder.OpenElement(61, "div");
        __builder.AddAttribute(62, "class", "statbox-label");
        __builder.AddAttribute(63, "title", L["bankroll.overview.yield_tip"]);
        __builder.AddContent(64, L["bankroll.overview.yield"]);
        __builder.CloseElement();
        __builder.AddMarkupContent(65, "\r\n                    ");
        __builder.OpenElement(66, "div");
        // The yield cell is colored by the sign of the poker total, not by the percentage text, so
        // it always takes the same color as the poker cell.
        __builder.AddAttribute(67, "class", "statbox-value " + NumCls(overview.TotalPoker));
        __builder.AddContent(68, YieldText());
        __builder.CloseElement();
        __builder.CloseElement();
        __builder.CloseElement();
        __builder.CloseElement();
        __builder.CloseElement();
        __builder.AddMarkupContent(69, "\r\n    ");

        __builder.OpenElement(70, "div");
        __builder.AddAttribute(71, "class", "panel");
        __builder.OpenElement(72, "div");
        __builder.AddAttribute(73, "class", "panel-header");
        __builder.AddMarkupContent(74, "<span class=\"panel-header-suit\">&spades;</span>\r\n            ");
        __builder.OpenElement(75, "span");
        __builder.AddAttribute(76, "class", "panel-title");
        __builder.AddContent(77, L["bankroll.chart.title"]);
        __builder.CloseElement();
        __builder.AddMarkupContent(78, "\r\n            ");
        __builder.OpenElement(79, "span");
        __builder.AddAttribute(80, "class", "panel-header-ctrl");
        __builder.OpenElement(81, "label");
        __builder.AddContent(82, L["bankroll.chart.room"]);
        __builder.CloseElement();
        __builder.AddMarkupContent(83, "\r\n                ");
        __builder.OpenElement(84, "select");
        __builder.AddAttribute(85, "class", "input auto");
        __builder.AddAttribute(86, "value", BindConverter.FormatValue(ChartPlatform));
        // The binder writes through the ChartPlatform property, whose setter calls BuildChart.
        // SetUpdatesAttributeName tells the renderer that onchange updates the value attribute so
        // the diff does not overwrite the user's choice.
        __builder.AddAttribute(87, "onchange", EventCallback.Factory.CreateBinder<string>(this, __value => ChartPlatform = __value, ChartPlatform));
        __builder.SetUpdatesAttributeName("value");
        // The first options are either a single "" entry for all rooms or one AllInPrefix entry
        // per currency, followed by one entry per room. BuildChart falls back to the first option
        // when the stored value is no longer listed.
        foreach (var (code, label) in AllRoomsOptions("bankroll.chart.all_rooms", "bankroll.chart.all_rooms_currency"))
        {
            __builder.OpenElement(88, "option");
            __builder.AddAttribute(89, "value", code);
            __builder.AddContent(90, label);
            __builder.CloseElement();
        }
        __builder.CloseElement();
        __builder.AddMarkupContent(91, "\r\n                ");
        __builder.OpenElement(92, "label");
        __builder.AddContent(93, L["bankroll.chart.period"]);
        __builder.CloseElement();
        __builder.AddMarkupContent(94, "\r\n                ");
        __builder.OpenElement(95, "select");
        __builder.AddAttribute(96, "class", "input auto");
        __builder.AddAttribute(97, "value", BindConverter.FormatValue(ChartWindow));
        // The binder converts the chosen option text, such as "30", to int and calls BuildChart
        // through the ChartWindow setter.
        __builder.AddAttribute(98, "onchange", EventCallback.Factory.CreateBinder<int>(this, __value => ChartWindow = __value, ChartWindow));
        __builder.SetUpdatesAttributeName("value");
        __builder.OpenElement(99, "option");
        __builder.AddAttribute(100, "value", "0");
        __builder.AddContent(101, L["bankroll.chart.all_time"]);
        __builder.CloseElement();
        __builder.AddMarkupContent(102, "\r\n                    ");
        __builder.OpenElement(103, "option");
        __builder.AddAttribute(104, "value", "7");
        __builder.AddContent(105, L["bankroll.chart.last_week"]);
        __builder.CloseElement();
        __builder.AddMarkupContent(106, "\r\n                    ");
        __builder.OpenElement(107, "option");
        __builder.AddAttribute(108, "value", "30");
        __builder.AddContent(109, L["bankroll.chart.last_month"]);
        __builder.CloseElement();
        __builder.AddMarkupContent(110, "\r\n                    ");
        __builder.OpenElement(111, "option");
        __builder.AddAttribute(112, "value", "90");
        __builder.AddContent(113, L["bankroll.chart.last_3months"]);
        __builder.CloseElement();
        __builder.CloseElement();
        __builder.CloseElement();
        __builder.CloseElement();
        __builder.AddMarkupContent(114, "\r\n        ");
        __builder.OpenElement(115, "div");
        __builder.AddAttribute(116, "class", "panel-body");
        // BuildChart leaves chartPoints empty when there are no balance points in the selected
        // scope and window, so the message replaces the chart.
        if (chartPoints.Count == 0)
        {
            __builder.OpenElement(117, "p");
            __builder.AddAttribute(118, "class", "muted");
            __builder.AddContent(119, L["bankroll.chart.empty"]);
            __builder.CloseElement();
        }
        else
        {
            // The chart always gets the same size, 480 by 200, and both Glow and Area are on.
            __builder.OpenComponent<LineChart>(120);
            __builder.AddComponentParameter(121, "Points", (IReadOnlyList<PnlPoint>)chartPoints);
            __builder.AddComponentParameter(122, "XTicks", (IReadOnlyList<(int, string)>)chartXTicks);
            __builder.AddComponentParameter(123, "Glow", true);
            __builder.AddComponentParameter(124, "Area", true);
            __builder.AddComponentParameter(125, "Width", 480d);
            __builder.AddComponentParameter(126, "Height", 200d);
            __builder.CloseComponent();
        }
        __builder.CloseElement();
        __builder.CloseElement();
        __builder.CloseElement();
        __builder.AddMarkupContent(127, "\r\n\r\n");

        __builder.OpenElement(128, "div");
        __builder.AddAttribute(129, "class", "panel mb-4");
        __builder.AddAttribute(130, "id", "tut-bankroll-rooms");
        __builder.OpenElement(131, "div");
        __builder.AddAttribute(132, "class", "panel-header");
        __builder.AddMarkupContent(133, "<span class=\"panel-header-suit r\">&diams;</span>\r\n        ");
        __builder.OpenElement(134, "span");
        __builder.AddAttribute(135, "class", "panel-title");
        __builder.AddContent(136, L["bankroll.room.title"]);
        __builder.CloseElement();
        __builder.CloseElement();
        __builder.AddMarkupContent(137, "\r\n    ");
        __builder.OpenElement(138, "div");
        __builder.AddAttribute(139, "class", "panel-body bk-room-split");
        __builder.OpenElement(140, "div");
        __builder.AddAttribute(141, "class", "bk-room-list");
        // The empty message is added in addition to the loop below, which simply renders nothing
        // when Rooms is empty.
        if (overview.Rooms.Count == 0)
        {
            __builder.OpenElement(142, "p");
            __builder.AddAttribute(143, "class", "muted");
            __builder.AddContent(144, L["bankroll.room.none"]);
            __builder.CloseElement();
        }
        foreach (var r in overview.Rooms)
        {
            // The badge is worked out once per room before its markup is built. It is null when no
            // parsable real balance has been typed for the room.
            var badge = ReconBadge(r);
            __builder.OpenElement(145, "div");
            __builder.AddAttribute(146, "class", "bk-room");
            __builder.OpenElement(147, "div");
            __builder.AddAttribute(148, "class", "bk-room-head");
            __builder.OpenElement(149, "span");
            __builder.AddAttribute(150, "class", "bk-room-name");
            __builder.AddContent(151, RoomLabel(r.PlatformCode));
            __builder.CloseElement();
            __builder.AddMarkupContent(152, "\r\n                    ");
            __builder.OpenElement(153, "span");
            __builder.AddAttribute(154, "class", "bk-room-bal");
            __builder.AddContent(155, MoneyText.Plain(r.Balance));
            __builder.CloseElement();
            __builder.CloseElement();
            __builder.AddMarkupContent(156, "\r\n                ");
            __builder.OpenElement(157, "div");
            __builder.AddAttribute(158, "class", "bk-room-anchor muted");
            // For a room with an initial movement the anchor date is shown through DateText.
            // Otherwise a hint says no anchor exists. The edit link next to it covers both cases.
            __builder.AddContent(159, r.HasInitial
                ? string.Format(L["bankroll.room.counted_from"], DateText(r.AnchorIso))
                : L["bankroll.room.no_anchor"]);
            __builder.AddMarkupContent(160, "\r\n                    · ");
            __builder.OpenElement(161, "button");
            __builder.AddAttribute(162, "class", "bk-link");
            __builder.AddAttribute(163, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => EditAnchor(r)));
            __builder.AddContent(164, L["bankroll.room.edit_anchor"]);
            __builder.CloseElement();
            __builder.CloseElement();
            __builder.AddMarkupContent(165, "\r\n                ");
            __builder.OpenElement(166, "div");
            __builder.AddAttribute(167, "class", "bk-brk");
            __builder.OpenElement(168, "span");
            __builder.AddContent(169, L["bankroll.type.initial"]);
            __builder.AddContent(170, " ");
            __builder.OpenElement(171, "b");
            // Breakdown amounts are raw cents. r.InCurrency attaches the room's currency so
            // MoneyText can format them.
            __builder.AddContent(172, MoneyText.Signed(r.InCurrency(r.Breakdown.InitialCents)));
            __builder.CloseElement();
            __builder.CloseElement();
            __builder.AddMarkupContent(173, "\r\n                    ");
            __builder.OpenElement(174, "span");
            __builder.OpenElement(175, "span");
            __builder.AddAttribute(176, "class", "has-tip");
            __builder.AddAttribute(177, "title", L.Tip("glossary.bankroll.movements"));
            __builder.AddContent(178, L["bankroll.room.movements"]);
            __builder.CloseElement();
            __builder.AddContent(179, " ");
            __builder.OpenElement(180, "b");
            __builder.AddContent(181, MoneyText.Signed(r.InCurrency(r.Breakdown.MovementsCents)));
            __builder.CloseElement();
            __builder.CloseElement();
            __builder.AddMarkupContent(182, "\r\n                    ");
            __builder.OpenElement(183, "span");
            __builder.AddContent(184, L["bankroll.overview.poker"]);
            __builder.AddContent(185, " ");
            __builder.OpenElement(186, "b");
            __builder.AddAttribute(187, "class", AmtClass(r.Breakdown.PokerCents));
            __builder.AddContent(188, MoneyText.Signed(r.InCurrency(r.Breakdown.PokerCents)));
            __builder.CloseElement();
            __builder.CloseElement();
            // Shown when the room's poker result cannot be assigned to it alone. The same
            // localized text is used for the label and its tooltip.
            if (r.PokerUnattributable)
            {
                __builder.OpenElement(189, "span");
                __builder.AddAttribute(190, "class", "panel-meta");
                __builder.AddAttribute(191, "title", L["bankroll.overview.poker_shared"]);
                __builder.AddContent(192, L["bankroll.overview.poker_shared"]);
                __builder.CloseElement();
            }
            __builder.CloseElement();
            // This line appears only when the breakdown reports excluded movements, with their
            // count and signed sum in the room's currency.
            if (r.Breakdown.ExcludedCount > 0)
            {
                __builder.OpenElement(193, "div");
                __builder.AddAttribute(194, "class", "muted bk-excl");
                __builder.AddContent(195, string.Format(L["bankroll.room.excluded"], r.Breakdown.ExcludedCount, MoneyText.Signed(r.InCurrency(r.Breakdown.ExcludedSumCents))));
                __builder.CloseElement();
            }
            __builder.OpenElement(196, "div");
            __builder.AddAttribute(197, "class", "bk-recon");
            __builder.OpenElement(198, "label");
            __builder.AddContent(199, string.Format(L["bankroll.room.real_balance"], Currencies.Code(r.Currency)));
            __builder.CloseElement();
            __builder.AddMarkupContent(200, "\r\n                    ");
            __builder.OpenElement(201, "input");
            __builder.AddAttribute(202, "type", "number");
            __builder.AddAttribute(203, "step", "0.01");
            __builder.AddAttribute(204, "class", "input");
            // This input uses a plain onchange handler, not a binder. Text that does not parse is
            // stored as null and removes the badge. Typing never saves anything; only the snapshot
            // button does.
            __builder.AddAttribute(205, "value", ReconValue(r));
            __builder.AddAttribute(206, "onchange", EventCallback.Factory.Create<ChangeEventArgs>(this, (e) => SetRecon(r, e.Value?.ToString())));
            __builder.CloseElement();
            if (badge is { } b)
            {
                __builder.OpenElement(207, "span");
                // The badge class is "ok" when the typed balance matches the computed one, and
                // "warn" with the signed difference otherwise.
                __builder.AddAttribute(208, "class", "bk-recon-badge " + (b.Match ? "ok" : "warn"));
                __builder.AddContent(209, b.Text);
                __builder.CloseElement();
            }
            __builder.OpenElement(210, "button");
            __builder.AddAttribute(211, "class", "btn");
            // Saves the typed balance as a snapshot and reloads. SaveSnapshot returns without
            // doing anything when no parsable value has been entered.
            __builder.AddAttribute(212, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => SaveSnapshot(r)));
            __builder.AddContent(213, L["bankroll.room.save_snapshot"]);
            __builder.CloseElement();
            // The last check date comes from the most recent snapshot that the overview attached
            // to the room.
            if (r.LatestSnapshot is { } snap)
            {
                __builder.OpenElement(214, "span");
                __builder.AddAttribute(215, "class", "muted");
                __builder.AddContent(216, string.Format(L["bankroll.room.last_check"], DateText(snap.SnapshotAt)));
                __builder.CloseElement();
            }
            __builder.CloseElement();
            __builder.CloseElement();
        }
        __builder.CloseElement();
        __builder.AddMarkupContent(217, "\r\n        ");
        __builder.OpenElement(218, "div");
        __builder.AddAttribute(219, "class", "bk-room-pie-side");
        // Only rooms with a positive balance are charted, grouped by currency and ordered by
        // currency, so that each pie holds amounts in one currency. The title names the currency
        // and its sum only when there is more than one group.
        var positiveGroups = overview.Rooms.Where(x => x.BalanceCents > 0).GroupBy(x => x.Currency).OrderBy(g => g.Key).ToList();
        foreach (var currencyGroup in positiveGroups)
        {
            __builder.OpenElement(220, "div");
            __builder.AddAttribute(221, "class", "bk-mini-title muted");
            __builder.AddContent(222, positiveGroups.Count > 1
                ? string.Format(L["bankroll.room.quota_title_currency"], Currencies.Code(currencyGroup.Key), MoneyText.Plain(Money.Sum(currencyGroup.Select(r => r.Balance))))
                : L["bankroll.room.quota_title"]);
            __builder.CloseElement();
            __builder.AddMarkupContent(223, "\r\n                ");
            __builder.OpenComponent<PieChart>(224);
            __builder.AddComponentParameter(225, "Size", 200d);
            // Each slice is labeled by the room's display name and sized by its balance.
            __builder.AddComponentParameter(226, "Items", (IReadOnlyList<(string, Money)>)currencyGroup.Select(r => (RoomLabel(r.PlatformCode), r.Balance)).ToList());
            __builder.CloseComponent();
        }
        if (positiveGroups.Count == 0)
        {
            __builder.OpenElement(227, "p");
            __builder.AddAttribute(228, "class", "muted");
            __builder.AddContent(229, L["bankroll.room.no_positive"]);
            __builder.CloseElement();
        }
        __builder.CloseElement();
        __builder.CloseElement();
        __builder.CloseElement();
        __builder.AddMarkupContent(230, "\r\n\r\n");

        __builder.OpenElement(231, "div");
        __builder.AddAttribute(232, "class", "panel mb-4");
        __builder.AddAttribute(233, "id", "tut-bankroll-advice");
        __builder.OpenElement(234, "div");
        __builder.AddAttribute(235, "class", "panel-header");
        __builder.AddMarkupContent(236, "<span class=\"panel-header-suit r\">&diams;</span>\r\n        ");
        __builder.OpenElement(237, "span");
        __builder.AddAttribute(238, "class", "panel-title");
        __builder.AddContent(239, L["bankroll.adv.title"]);
        __builder.CloseElement();
        __builder.AddMarkupContent(240, "\r\n        ");
        __builder.OpenElement(241, "span");
        __builder.AddAttribute(242, "class", "panel-header-ctrl");
        __builder.OpenElement(243, "label");
        __builder.AddContent(244, L["bankroll.adv.bankroll_of"]);
        __builder.CloseElement();
        __builder.AddMarkupContent(245, "\r\n            ");
        __builder.OpenElement(246, "select");
        __builder.AddAttribute(247, "class", "input auto");
        __builder.AddAttribute(248, "value", BindConverter.FormatValue(AdvPlatform));
        __builder.AddAttribute(249, "onchange", EventCallback.Factory.CreateBinder<string>(this, __value => AdvPlatform = __value, AdvPlatform));
        __builder.SetUpdatesAttributeName("value");
        foreach (var (code, label) in AllRoomsOptions("bankroll.adv.all_rooms_total", "bankroll.adv.all_rooms_currency"))
        {
            __builder.OpenElement(250, "option");
            __builder.AddAttribute(251, "value", code);
            __builder.AddContent(252, label);
            __builder.CloseElement();
        }
        __builder.CloseElement();
        __builder.CloseElement();
        __builder.CloseElement();
        __builder.AddMarkupContent(253, "\r\n    ");
        __builder.OpenElement(254, "div");
        __builder.AddAttribute(255, "class", "panel-body");
        // While a stats rebuild is running, the advice is replaced by an updating message.
        // OnRebuildChanged rebuilds the advice and re-renders when the status changes.
        if (Rebuild.InProgress)
        {
            __builder.OpenElement(256, "p");
            __builder.AddAttribute(257, "class", "muted");
            __builder.AddContent(258, L["stats.updating"]);
            __builder.CloseElement();
        }
        else
        {
            // In multi-format mode an intro is shown. Later, rows with zero hands get the
            // bk-adv-empty class.
            if (advice.IsMulti)
            {
                __builder.OpenElement(259, "p");
                __builder.AddAttribute(260, "class", "bk-adv-intro");
                __builder.AddContent(261, L["bankroll.adv.multi_intro"]);
                __builder.CloseElement();
            }
            // Notes that apply to every format are shown once above the per-format folds.
            if (advice.Shared.Count > 0)
            {
                __builder.OpenElement(262, "div");
                __builder.AddAttribute(263, "class", "bk-adv-summary bk-adv-shared");
                foreach (var note in advice.Shared)
                {
                    __builder.OpenElement(264, "div");
                    __builder.AddAttribute(265, "class", "bk-adv-sum-li");
                    __builder.AddContent(266, L.Format(note));
                    __builder.CloseElement();
                }
                __builder.CloseElement();
            }
            foreach (var block in advice.Formats)
            {
                // For a format that has no thresholds, this localized text replaces the default
                // tooltips of the empty score and verdict cells and is also shown under the table.
                // Otherwise it stays null.
                string? silence = block.NoThresholds ? FormatNames.NoThresholds(L, block.Format) : null;
                __builder.OpenComponent<FormatFold>(267);
                __builder.AddComponentParameter(268, "Format", block.Format);
                __builder.AddComponentParameter(269, "ConfigKey", "ui_bankroll_closed_formats");
                // A block with no Format gets an empty title and a null key.
                __builder.AddComponentParameter(270, "Title", block.Format is not null
                    ? string.Format(L["bankroll.adv.fmt_title"], FormatNames.Tables(L, block.Format), block.Hands)
                    : "");
                __builder.AddAttribute(271, "ChildContent", (RenderFragment)(__builder2 =>
                {
                    __builder2.OpenElement(272, "table");
                    __builder2.AddAttribute(273, "class", "data-table bk-adv-table");
                    __builder2.OpenElement(274, "thead");
                    __builder2.OpenElement(275, "tr");
                    __builder2.AddMarkupContent(276, "<th>Stake</th>\r\n                ");
                    __builder2.OpenElement(277, "th");
                    __builder2.AddAttribute(278, "class", "num");
                    __builder2.AddContent(279, L["bankroll.adv.col.buyins"]);
                    __builder2.CloseElement();
                    __builder2.AddMarkupContent(280, "\r\n                ");
                    __builder2.AddMarkupContent(281, "<th class=\"num\">Winrate</th>\r\n                ");
                    __builder2.OpenElement(282, "th");
                    __builder2.AddAttribute(283, "class", "num");
                    __builder2.AddContent(284, L["bankroll.adv.col.hands"]);
                    __builder2.CloseElement();
                    __builder2.AddMarkupContent(285, "\r\n                ");
                    __builder2.OpenElement(286, "th");
                    __builder2.AddAttribute(287, "class", "num");
                    __builder2.AddContent(288, L["bankroll.adv.col.eval"]);
                    __builder2.CloseElement();
                    __builder2.AddMarkupContent(289, "\r\n                ");
                    __builder2.OpenElement(290, "th");
                    __builder2.AddContent(291, L["bankroll.adv.col.verdict"]);
                    __builder2.CloseElement();
                    __builder2.AddMarkupContent(292, "\r\n                ");
                    __builder2.OpenElement(293, "th");
                    __builder2.AddContent(294, L["bankroll.adv.col.advice"]);
                    __builder2.CloseElement();
                    __builder2.CloseElement();
                    __builder2.CloseElement();
                    __builder2.AddMarkupContent(295, "\r\n        ");
                    __builder2.OpenElement(296, "tbody");
                    foreach (var r in block.Advice.Rows)
                    {
                        __builder2.OpenElement(297, "tr");
                        __builder2.AddAttribute(298, "class", advice.IsMulti && r.Hands == 0 ? "bk-adv-empty" : "");
                        __builder2.OpenElement(299, "td");
                        __builder2.AddAttribute(300, "class", "label");
                        __builder2.AddContent(301, r.Nl);
                        __builder2.CloseElement();
                        __builder2.AddMarkupContent(302, "\r\n                    ");
                        __builder2.OpenElement(303, "td");
                        __builder2.AddAttribute(304, "class", "num");
                        __builder2.AddContent(305, r.BiAvail);
                        __builder2.CloseElement();
                        __builder2.AddMarkupContent(306, "\r\n                    ");
                        __builder2.OpenElement(307, "td");
                        __builder2.AddAttribute(308, "class", "num " + WrClass(r));
                        // A null winrate shows a dash. Otherwise a plus sign is added for zero and
                        // above and at most one decimal is kept, so 3.0 shows as "+3" and -1.46 as
                        // "-1.5".
                        __builder2.AddContent(309, r.Winrate is null ? "—"
                            : (r.Winrate >= 0 ? "+" : "") + r.Winrate.Value.ToString("0.#", Inv));
                        // The tilde marks a winrate built from some hands but flagged as not
                        // reliable. Rows with zero hands get no marker.
                        if (r.Hands > 0 && !r.Reliable)
                        {
                            __builder2.OpenElement(310, "span");
                            __builder2.AddAttribute(311, "class", "bk-adv-reli");
                            __builder2.AddAttribute(312, "title", L["bankroll.adv.reli_tip"]);
                            __builder2.AddContent(313, "~");
                            __builder2.CloseElement();
                        }
                        __builder2.CloseElement();
                        __builder2.AddMarkupContent(314, "\r\n                    ");
                        __builder2.OpenElement(315, "td");
                        __builder2.AddAttribute(316, "class", "num dim");
                        __builder2.AddContent(317, r.Hands);
                        __builder2.CloseElement();
                        __builder2.AddMarkupContent(318, "\r\n                    ");
                        __builder2.OpenElement(319, "td");
                        __builder2.AddAttribute(320, "class", "num");
                        // A present skill score shows as "score/100" with a tooltip naming the
                        // stake and the localized skill band. A missing score shows a dash.
                        if (r.SkillScore is { } score)
                        {
                            __builder2.OpenElement(321, "span");
                            __builder2.AddAttribute(322, "class", "has-tip");
                            __builder2.AddAttribute(323, "title", string.Format(L["bankroll.adv.eval_tip"], r.Nl, L[r.SkillBandCode]));
                            __builder2.AddContent(324, score);
                            __builder2.AddContent(325, "/100");
                            __builder2.CloseElement();
                        }
                        else
                        {
                            __builder2.OpenElement(326, "span");
                            __builder2.AddAttribute(327, "class", "muted");
                            __builder2.AddAttribute(328, "title", silence ?? L["bankroll.adv.eval_low_tip"]);
                            __builder2.AddMarkupContent(329, "—");
                            __builder2.CloseElement();
                        }
                        __builder2.CloseElement();
                        __builder2.AddMarkupContent(330, "\r\n                    ");
                        __builder2.OpenElement(331, "td");
                        // When a verdict code is present, its note is formatted for the tooltip
                        // with the null-forgiving operator, so the code relies on VerdictNote
                        // being set whenever VerdictCode is.
                        if (r.VerdictCode is not null)
                        {
                            __builder2.OpenElement(332, "span");
                            // VerdictClass maps the verdict code to a color class, and unknown
                            // codes get the red bordeaux class.
                            __builder2.AddAttribute(333, "class", "bk-adv-verdict has-tip " + VerdictClass(r.VerdictCode));
                            __builder2.AddAttribute(334, "title", L.Format(r.VerdictNote!));
                            __builder2.AddContent(335, L[r.VerdictCode]);
                            __builder2.CloseElement();
                        }
                        else
                        {
                            __builder2.OpenElement(336, "span");
                            __builder2.AddAttribute(337, "class", "muted");
                            __builder2.AddAttribute(338, "title", silence ?? L["bankroll.adv.verdict_low_tip"]);
                            __builder2.AddMarkupContent(339, "—");
                            __builder2.CloseElement();
                        }
                        __builder2.CloseElement();
                        __builder2.AddMarkupContent(340, "\r\n                    ");
                        __builder2.OpenElement(341, "td");
                        __builder2.OpenElement(342, "span");
                        // The row's BandBR value is used directly as a CSS class on the advice
                        // tag.
                        __builder2.AddAttribute(343, "class", "bk-adv-tag " + r.BandBR);
                        __builder2.AddContent(344, L.Format(r.Advice));
                        __builder2.CloseElement();
                        __builder2.CloseElement();
                        __builder2.CloseElement();
                    }
                    __builder2.CloseElement();
                    __builder2.CloseElement();
                    if (block.Advice.Summary.Count > 0)
                    {
                        __builder2.OpenElement(345, "div");
                        __builder2.AddAttribute(346, "class", "bk-adv-summary");
                        foreach (var note in block.Advice.Summary)
                        {
                            __builder2.OpenElement(347, "div");
                            __builder2.AddAttribute(348, "class", "bk-adv-sum-li");
                            __builder2.AddContent(349, L.Format(note));
                            __builder2.CloseElement();
                        }
                        __builder2.CloseElement();
                    }
                    if (silence is not null)
                    {
                        __builder2.OpenElement(350, "p");
                        __builder2.AddAttribute(351, "class", "muted bk-fmt-silent");
                        __builder2.AddContent(352, silence);
                        __builder2.CloseElement();
                    }
                }));
                // Keying each fold by its format label lets Blazor keep the right fold instance
                // and its open or closed state when the list of formats changes or is reordered.
                __builder.SetKey(block.Format?.Label);
                __builder.CloseComponent();
            }
            __builder.OpenElement(353, "div");
            __builder.AddAttribute(354, "class", "bk-adv-note muted");
            // The localized note is rendered as raw markup. The amount is 500 in adviceCurrency,
            // the same 500 passed to BankrollFormatAdvice.Build.
            __builder.AddContent(355, new MarkupString(string.Format(L["bankroll.adv.note"], MoneyText.Whole(Money.Of(500, adviceCurrency)))));
            __builder.CloseElement();
        }
        __builder.CloseElement();
        __builder.CloseElement();
        __builder.AddMarkupContent(356, "\r\n\r\n");

        __builder.OpenElement(357, "div");
        __builder.AddAttribute(358, "class", "panel mb-4");
        __builder.AddAttribute(359, "id", "bk-registro");
        __builder.OpenElement(360, "div");
        __builder.AddAttribute(361, "class", "panel-header");
        __builder.AddMarkupContent(362, "<span class=\"panel-header-suit\">&clubs;</span>\r\n        ");
        __builder.OpenElement(363, "span");
        __builder.AddAttribute(364, "class", "panel-title");
        __builder.AddContent(365, L["bankroll.reg.title"]);
        __builder.CloseElement();
        __builder.AddMarkupContent(366, "\r\n        ");
        __builder.OpenElement(367, "span");
        __builder.AddAttribute(368, "class", "panel-meta");
        // The count reflects the filtered list, not every movement.
        __builder.AddContent(369, string.Format(L["bankroll.reg.count"], filtered.Count));
        __builder.CloseElement();
        __builder.CloseElement();
        __builder.AddMarkupContent(370, "\r\n    ");
        __builder.OpenElement(371, "div");
        __builder.AddAttribute(372, "class", "panel-body");
        __builder.OpenElement(373, "div");
        __builder.AddAttribute(374, "class", "filter-bar");
        __builder.OpenElement(375, "select");
        __builder.AddAttribute(376, "class", "input auto");
        __builder.AddAttribute(377, "value", BindConverter.FormatValue(RoomFilter));
        __builder.AddAttribute(378, "onchange", EventCallback.Factory.CreateBinder<string>(this, __value => RoomFilter = __value, RoomFilter));
        __builder.SetUpdatesAttributeName("value");
        __builder.OpenElement(379, "option");
        // The empty value of the first option maps to roomFilter "", which FilterMovements treats
        // as no room filter. The type select below works the same way.
        __builder.AddAttribute(380, "value");
        __builder.AddContent(381, L["bankroll.reg.all_rooms"]);
        __builder.CloseElement();
        // RoomOptions lists catalog rooms plus any platform codes that appear only in movements,
        // sorted by label.
        foreach (var (code, label) in RoomOptions())
        {
            __builder.OpenElement(382, "option");
            __builder.AddAttribute(383, "value", code);
            __builder.AddContent(384, label);
            __builder.CloseElement();
        }
        __builder.CloseElement();
        __builder.AddMarkupContent(385, "\r\n            ");
        __builder.OpenElement(386, "select");
        __builder.AddAttribute(387, "class", "input auto");
        __builder.AddAttribute(388, "value", BindConverter.FormatValue(TypeFilter));
        __builder.AddAttribute(389, "onchange", EventCallback.Factory.CreateBinder<string>(this, __value => TypeFilter = __value, TypeFilter));
        __builder.SetUpdatesAttributeName("value");
        __builder.OpenElement(390, "option");
        __builder.AddAttribute(391, "value");
        __builder.AddContent(392, L["bankroll.reg.all_types"]);
        __builder.CloseElement();
        foreach (var t in Types)
        {
            __builder.OpenElement(393, "option");
            __builder.AddAttribute(394, "value", t);
            __builder.AddContent(395, TypeLabel(t));
            __builder.CloseElement();
        }
        __builder.CloseElement();
        __builder.AddMarkupContent(396, "\r\n            ");
        __builder.OpenElement(397, "span");
        __builder.AddAttribute(398, "class", "filter-bar-lbl");
        __builder.AddContent(399, L["bankroll.reg.from"]);
        __builder.CloseElement();
        __builder.AddMarkupContent(400, "\r\n            ");
        __builder.OpenElement(401, "input");
        __builder.AddAttribute(402, "type", "date");
        __builder.AddAttribute(403, "class", "input auto");
        // The from picker's max is the current to date and the to picker's min is the from date,
        // so the browser limits the range. ApplyFilters itself does not check the order.
        __builder.AddAttribute(404, "max", dateTo?.ToString("yyyy-MM-dd"));
        __builder.AddAttribute(405, "value", BindConverter.FormatValue(DateFrom, "yyyy-MM-dd", CultureInfo.InvariantCulture));
        // The date binders parse and format yyyy-MM-dd with the invariant culture, matching the
        // value of an HTML date input, and the setter calls ApplyFilters.
        __builder.AddAttribute(406, "onchange", EventCallback.Factory.CreateBinder(this, __value => DateFrom = __value, DateFrom, "yyyy-MM-dd", CultureInfo.InvariantCulture));
        __builder.SetUpdatesAttributeName("value");
        __builder.CloseElement();
        __builder.AddMarkupContent(407, "\r\n            ");
        __builder.OpenElement(408, "span");
        __builder.AddAttribute(409, "class", "filter-bar-lbl");
        __builder.AddContent(410, L["bankroll.reg.to"]);
        __builder.CloseElement();
        __builder.AddMarkupContent(411, "\r\n            ");
        __builder.OpenElement(412, "input");
        __builder.AddAttribute(413, "type", "date");
        __builder.AddAttribute(414, "class", "input auto");
        __builder.AddAttribute(415, "min", dateFrom?.ToString("yyyy-MM-dd"));
        __builder.AddAttribute(416, "value", BindConverter.FormatValue(DateTo, "yyyy-MM-dd", CultureInfo.InvariantCulture));
        __builder.AddAttribute(417, "onchange", EventCallback.Factory.CreateBinder(this, __value => DateTo = __value, DateTo, "yyyy-MM-dd", CultureInfo.InvariantCulture));
        __builder.SetUpdatesAttributeName("value");
        __builder.CloseElement();
        __builder.AddMarkupContent(418, "\r\n            ");
        __builder.OpenElement(419, "button");
        __builder.AddAttribute(420, "class", "btn");
        __builder.AddAttribute(421, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, ResetFilters));
        __builder.AddContent(422, L["bankroll.reg.reset"]);
        __builder.CloseElement();
        __builder.CloseElement();
        if (filtered.Count == 0)
        {
            __builder.OpenElement(423, "p");
            __builder.AddAttribute(424, "class", "muted");
            __builder.AddAttribute(425, "style", "margin-top:12px");
            __builder.AddContent(426, L["bankroll.reg.empty"]);
            __builder.CloseElement();
        }
        else
        {
            __builder.OpenElement(427, "table");
            __builder.AddAttribute(428, "class", "data-table");
            __builder.OpenElement(429, "thead");
            __builder.OpenElement(430, "tr");
            __builder.OpenElement(431, "th");
            __builder.AddContent(432, L["bankroll.reg.col.date"]);
            __builder.CloseElement();
            __builder.OpenElement(433, "th");
            __builder.AddContent(434, L["bankroll.reg.col.room"]);
            __builder.CloseElement();
            __builder.OpenElement(435, "th");
            __builder.AddContent(436, L["bankroll.reg.col.type"]);
            __builder.CloseElement();
            __builder.AddMarkupContent(437, "\r\n                        ");
            __builder.OpenElement(438, "th");
            __builder.AddAttribute(439, "class", "num");
            __builder.AddContent(440, L["bankroll.reg.col.amount"]);
            __builder.CloseElement();
            __builder.OpenElement(441, "th");
            __builder.AddContent(442, L["bankroll.reg.col.note"]);
            __builder.CloseElement();
            __builder.AddMarkupContent(443, "<th></th>");
            __builder.CloseElement();
            __builder.CloseElement();
            __builder.AddMarkupContent(444, "\r\n                ");
            __builder.OpenElement(445, "tbody");
            foreach (var m in filtered)
            {
                __builder.OpenElement(446, "tr");
                __builder.OpenElement(447, "td");
                __builder.AddAttribute(448, "class", "dim");
                __builder.AddContent(449, DateText(m.OccurredAt));
                __builder.CloseElement();
                __builder.AddMarkupContent(450, "\r\n                            ");
                __builder.OpenElement(451, "td");
                __builder.AddContent(452, RoomLabel(m.PlatformCode));
                __builder.CloseElement();
                __builder.AddMarkupContent(453, "\r\n                            ");
                __builder.OpenElement(454, "td");
                __builder.OpenElement(455, "span");
                // The raw movement type is appended to the pill class, so an unknown type still
                // gets a class and TypeLabel shows its raw text.
                __builder.AddAttribute(456, "class", "bk-pill bk-pill-" + m.MovementType);
                __builder.AddContent(457, TypeLabel(m.MovementType));
                __builder.CloseElement();
                __builder.CloseElement();
                __builder.AddMarkupContent(458, "\r\n                            ");
                __builder.OpenElement(459, "td");
                __builder.AddAttribute(460, "class", "num");
                // Amounts are stored signed, withdrawals as negative cents, and MovementMoney
                // formats them in the currency the catalog gives for the room.
                __builder.AddContent(461, MoneyText.Signed(MovementMoney(m)));
                __builder.CloseElement();
                __builder.AddMarkupContent(462, "\r\n                            ");
                __builder.OpenElement(463, "td");
                __builder.AddAttribute(464, "class", "bk-note");
                __builder.AddContent(465, m.Note);
                __builder.CloseElement();
                __builder.AddMarkupContent(466, "\r\n                            ");
                __builder.OpenElement(467, "td");
                __builder.AddAttribute(468, "class", "bk-actions");
                __builder.OpenElement(469, "button");
                __builder.AddAttribute(470, "class", "bk-link");
                __builder.AddAttribute(471, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => OpenModal(m)));
                __builder.AddContent(472, L["bankroll.reg.edit"]);
                __builder.CloseElement();
                __builder.AddMarkupContent(473, "\r\n                                ");
                __builder.OpenElement(474, "button");
                __builder.AddAttribute(475, "class", "bk-link bk-link-danger bk-icon");
                __builder.AddAttribute(476, "title", L["bankroll.reg.delete"]);
                __builder.AddAttribute(477, "aria-label", L["bankroll.del.title"]);
                // The trash button only records the target, which opens the confirmation dialog.
                // Bank.DeleteMovement is called in ConfirmDelete.
                __builder.AddAttribute(478, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => askDelete = m));
                __builder.AddMarkupContent(479, "<svg width=\"13\" height=\"13\" viewBox=\"0 0 24 24\" fill=\"none\" stroke=\"currentColor\" stroke-width=\"2\" stroke-linecap=\"round\" stroke-linejoin=\"round\" aria-hidden=\"true\"><polyline points=\"3 6 5 6 21 6\"></polyline><path d=\"M19 6l-1 14a2 2 0 0 1-2 2H8a2 2 0 0 1-2-2L5 6\"></path><path d=\"M10 11v6\"></path><path d=\"M14 11v6\"></path><path d=\"M9 6V4a1 1 0 0 1 1-1h4a1 1 0 0 1 1 1v2\"></path></svg>");
                __builder.CloseElement();
                __builder.CloseElement();
                __builder.CloseElement();
            }
            __builder.CloseElement();
            __builder.CloseElement();
        }
        __builder.OpenElement(480, "p");
        __builder.AddAttribute(481, "class", "muted bk-foot");
        __builder.AddContent(482, L["bankroll.reg.foot"]);
        __builder.CloseElement();
        __builder.CloseElement();
        __builder.CloseElement();

        if (modalOpen)
        {
            __builder.OpenElement(483, "div");
            __builder.AddAttribute(484, "class", "modal-backdrop");
            __builder.OpenElement(485, "div");
            __builder.AddAttribute(486, "class", "modal-card");
            __builder.OpenElement(487, "h3");
            __builder.AddAttribute(488, "class", "modal-title");
            // A null editingId means a new movement, so the title and the submit label below
            // switch between add and save.
            __builder.AddContent(489, editingId == null ? L["bankroll.modal.add_title"] : L["bankroll.modal.edit_title"]);
            __builder.CloseElement();
            __builder.AddMarkupContent(490, "\r\n\r\n            ");
            __builder.OpenElement(491, "div");
            __builder.AddAttribute(492, "class", "bk-field");
            __builder.OpenElement(493, "label");
            __builder.AddContent(494, L["bankroll.modal.room"]);
            __builder.CloseElement();
            __builder.AddMarkupContent(495, "\r\n                ");
            __builder.OpenElement(496, "select");
            __builder.AddAttribute(497, "class", "input");
            // The room select writes through RoomDraft, whose setter calls FixType so the chosen
            // type stays one of the types allowed for the new room.
            __builder.AddAttribute(498, "value", BindConverter.FormatValue(RoomDraft));
            __builder.AddAttribute(499, "onchange", EventCallback.Factory.CreateBinder<string>(this, __value => RoomDraft = __value, RoomDraft));
            __builder.SetUpdatesAttributeName("value");
            foreach (var (code, label) in RoomOptions())
            {
                __builder.OpenElement(500, "option");
                __builder.AddAttribute(501, "value", code);
                __builder.AddContent(502, label);
                __builder.CloseElement();
            }
            __builder.CloseElement();
            __builder.CloseElement();
            __builder.AddMarkupContent(503, "\r\n\r\n            ");
            __builder.OpenElement(504, "div");
            __builder.AddAttribute(505, "class", "bk-field");
            __builder.OpenElement(506, "label");
            __builder.AddContent(507, L["bankroll.modal.type"]);
            __builder.CloseElement();
            __builder.AddMarkupContent(508, "\r\n                ");
            __builder.OpenElement(509, "select");
            __builder.AddAttribute(510, "class", "input");
            // The type select binds straight to the field, so changing it does not re-run FixType.
            // The options it offers already come from AvailableTypes.
            __builder.AddAttribute(511, "value", BindConverter.FormatValue(typeDraft));
            __builder.AddAttribute(512, "onchange", EventCallback.Factory.CreateBinder<string>(this, __value => typeDraft = __value, typeDraft));
            __builder.SetUpdatesAttributeName("value");
            foreach (var t in AvailableTypes())
            {
                __builder.OpenElement(513, "option");
                __builder.AddAttribute(514, "value", t);
                __builder.AddContent(515, TypeLabel(t));
                __builder.CloseElement();
            }
            __builder.CloseElement();
            __builder.CloseElement();
            __builder.AddMarkupContent(516, "\r\n\r\n            ");
            __builder.OpenElement(517, "div");
            __builder.AddAttribute(518, "class", "bk-field");
            __builder.OpenElement(519, "label");
            // The amount label shows the currency the catalog gives for the selected room, the
            // same currency Submit stores with the movement.
            __builder.AddContent(520, string.Format(L["bankroll.modal.amount"], Currencies.Code(BankrollRoomCatalog.CurrencyOf(roomDraft))));
            __builder.CloseElement();
            __builder.AddMarkupContent(521, "\r\n                ");
            __builder.OpenElement(522, "input");
            __builder.AddAttribute(523, "type", "number");
            __builder.AddAttribute(524, "step", "0.01");
            // The browser minimum of 0 is only a hint. Submit rejects amounts of zero or less on
            // its own.
            __builder.AddAttribute(525, "min", "0");
            __builder.AddAttribute(526, "class", "input");
            __builder.AddAttribute(527, "value", BindConverter.FormatValue(amountDraft, CultureInfo.InvariantCulture));
            __builder.AddAttribute(528, "onchange", EventCallback.Factory.CreateBinder<decimal>(this, __value => amountDraft = __value, amountDraft, CultureInfo.InvariantCulture));
            __builder.SetUpdatesAttributeName("value");
            __builder.CloseElement();
            __builder.AddMarkupContent(529, "\r\n                ");
            __builder.OpenElement(530, "span");
            __builder.AddAttribute(531, "class", "bk-hint");
            // A withdrawal shows its own hint because the user types a positive amount and Submit
            // stores it as negative.
            __builder.AddContent(532, typeDraft == "withdrawal"
                ? L["bankroll.modal.hint_withdrawal"]
                : L["bankroll.modal.hint_other"]);
            __builder.CloseElement();
            __builder.CloseElement();
            __builder.AddMarkupContent(533, "\r\n\r\n            ");
            __builder.OpenElement(534, "div");
            __builder.AddAttribute(535, "class", "bk-field");
            __builder.OpenElement(536, "label");
            __builder.AddContent(537, L["bankroll.modal.date"]);
            __builder.CloseElement();
            __builder.AddMarkupContent(538, "\r\n                ");
            __builder.OpenElement(539, "input");
            __builder.AddAttribute(540, "type", "date");
            __builder.AddAttribute(541, "class", "input");
            // The date picker's max is today. Submit checks again because a browser may not
            // enforce max on typed input.
            __builder.AddAttribute(542, "max", TodayIso);
            __builder.AddAttribute(543, "value", BindConverter.FormatValue(dateDraft, "yyyy-MM-dd", CultureInfo.InvariantCulture));
            __builder.AddAttribute(544, "onchange", EventCallback.Factory.CreateBinder(this, __value => dateDraft = __value, dateDraft, "yyyy-MM-dd", CultureInfo.InvariantCulture));
            __builder.SetUpdatesAttributeName("value");
            __builder.CloseElement();
            if (typeDraft == "initial")
            {
                __builder.OpenElement(545, "span");
                __builder.AddAttribute(546, "class", "bk-hint");
                __builder.AddContent(547, L["bankroll.modal.initial_hint"]);
                __builder.CloseElement();
            }
            __builder.CloseElement();
            __builder.AddMarkupContent(548, "\r\n\r\n            ");
            __builder.OpenElement(549, "div");
            __builder.AddAttribute(550, "class", "bk-field");
            __builder.OpenElement(551, "label");
            __builder.AddContent(552, L["bankroll.modal.note"]);
            __builder.CloseElement();
            __builder.AddMarkupContent(553, "\r\n                ");
            __builder.OpenElement(554, "input");
            __builder.AddAttribute(555, "class", "input");
            __builder.AddAttribute(556, "value", BindConverter.FormatValue(noteDraft));
            __builder.AddAttribute(557, "onchange", EventCallback.Factory.CreateBinder<string>(this, __value => noteDraft = __value, noteDraft));
            __builder.SetUpdatesAttributeName("value");
            __builder.CloseElement();
            __builder.CloseElement();
            // feedback is set by Submit when a check fails and is cleared each time OpenModal
            // runs.
            if (feedback is not null)
            {
                __builder.OpenElement(558, "p");
                __builder.AddAttribute(559, "class", "bk-feedback");
                __builder.AddContent(560, feedback);
                __builder.CloseElement();
            }
            __builder.OpenElement(561, "div");
            __builder.AddAttribute(562, "class", "modal-actions");
            __builder.OpenElement(563, "button");
            __builder.AddAttribute(564, "class", "btn");
            __builder.AddAttribute(565, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, CloseModal));
            __builder.AddContent(566, L["bankroll.modal.cancel"]);
            __builder.CloseElement();
            __builder.AddMarkupContent(567, "\r\n                ");
            __builder.OpenElement(568, "button");
            __builder.AddAttribute(569, "class", "btn primary");
            __builder.AddAttribute(570, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, Submit));
            __builder.AddContent(571, editingId == null ? L["bankroll.modal.add"] : L["bankroll.modal.save"]);
            __builder.CloseElement();
            __builder.CloseElement();
            __builder.CloseElement();
            __builder.CloseElement();
        }

        if (askDelete is not null)
        {
            __builder.OpenElement(572, "div");
            __builder.AddAttribute(573, "class", "modal-backdrop");
            __builder.OpenElement(574, "div");
            __builder.AddAttribute(575, "class", "modal-card");
            __builder.OpenElement(576, "h3");
            __builder.AddAttribute(577, "class", "modal-title");
            __builder.AddContent(578, L["bankroll.del.title"]);
            __builder.CloseElement();
            __builder.AddMarkupContent(579, "\r\n            ");
            __builder.OpenElement(580, "p");
            __builder.AddAttribute(581, "class", "modal-body");
            // The body is rendered as raw markup, and the room label is HTML-encoded before it is
            // inserted.
            __builder.AddContent(582, new MarkupString(string.Format(L["bankroll.del.body"], TypeLabel(askDelete.MovementType), MoneyText.Signed(MovementMoney(askDelete)), WebUtility.HtmlEncode(RoomLabel(askDelete.PlatformCode)))));
            __builder.CloseElement();
            __builder.AddMarkupContent(583, "\r\n            ");
            __builder.OpenElement(584, "div");
            __builder.AddAttribute(585, "class", "modal-actions");
            __builder.OpenElement(586, "button");
            __builder.AddAttribute(587, "class", "btn");
            // Cancel only clears askDelete, which hides the dialog without deleting anything.
            __builder.AddAttribute(588, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => askDelete = null));
            __builder.AddContent(589, L["bankroll.del.cancel"]);
            __builder.CloseElement();
            __builder.AddMarkupContent(590, "\r\n                ");
            __builder.OpenElement(591, "button");
            __builder.AddAttribute(592, "class", "btn-danger");
            __builder.AddAttribute(593, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, ConfirmDelete));
            __builder.AddContent(594, L["bankroll.del.confirm"]);
            __builder.CloseElement();
            __builder.CloseElement();
            __builder.CloseElement();
            __builder.CloseElement();
        }
    }

    /// <summary>
    /// Reload runs before the handler is attached so the first render already has data. Dispose
    /// removes the handler again.
    /// </summary>
    protected override void OnInitialized()
    {
        Reload();
        Rebuild.Changed += OnRebuildChanged;
    }

    /// <summary>
    /// Changed may be raised outside the renderer's context, so InvokeAsync runs the update there.
    /// Only the hero results and the advice are rebuilt. The overview, chart and register keep the
    /// values from the last Reload. StateHasChanged is needed because no UI event triggered this.
    /// </summary>
    private void OnRebuildChanged()
    {
        _ = InvokeAsync(() =>
        {
            heroResults = Hands.ListHeroResults().ToList();
            BuildAdvice();
            StateHasChanged();
        });
    }

    public void Dispose()
    {
        Rebuild.Changed -= OnRebuildChanged;
    }

    /// <summary>
    /// Replaces all data from the repositories and rebuilds every derived view. The overview must
    /// come first because BuildChart, BuildAdvice and the room selectors read overview.Rooms and
    /// overview.Total.
    /// </summary>
    private void Reload()
    {
        all = Bank.ListMovements(null).ToList();
        heroResults = Hands.ListHeroResults().ToList();
        overview = BankrollOverview.Build(all, heroResults, Bank.ListSnapshots(null));
        // Only rooms without a typed entry are seeded, and only when they have a snapshot, so a
        // value the user is typing is never overwritten by a reload.
        foreach (var room in overview.Rooms)
        {
            if (!reconInput.ContainsKey(room.PlatformCode) && room.LatestSnapshot is not null)
                reconInput[room.PlatformCode] = room.LatestSnapshot.BalanceCents / 100m;
        }
        BuildChart(heroResults);
        BuildAdvice();
        ApplyFilters();
    }

    /// <summary>
    /// Builds the chart in these steps: resolve the scope from chartPlatform, gather counted
    /// movements and poker results by date for that scope, turn them into a daily balance series,
    /// cut it to the window, then produce points and labeled ticks.
    /// </summary>
    private void BuildChart(IReadOnlyList<HeroResultRow> heroResults)
    {
        // If the stored choice is no longer offered, for example after the set of currencies
        // changes, Normalize falls back to the first option. The normalized value is written back
        // to the field.
        chartPlatform = Normalize(chartPlatform);
        var group = GroupCurrency(chartPlatform);
        // A currency group selects every room in that currency, a platform code selects that room,
        // and "" selects every room.
        List<BankrollRoomView> scopeRooms = group is { } groupCurrency
            ? overview.Rooms.Where(r => r.Currency == groupCurrency).ToList()
            : !string.IsNullOrEmpty(chartPlatform)
                ? overview.Rooms.Where(r => r.PlatformCode == chartPlatform).ToList()
                : overview.Rooms.ToList();
        // The chart currency is the group's currency, otherwise the first scope room's currency,
        // otherwise the default Currency when the scope is empty.
        Currency currency = group ?? (scopeRooms.FirstOrDefault()?.Currency ?? default);

        // This map assumes each PlatformCode appears only once in overview.Rooms, because
        // ToDictionary throws on a duplicate key.
        var allAnchors = overview.Rooms.ToDictionary(r => r.PlatformCode, r => r.AnchorIso, StringComparer.Ordinal);
        // Only the anchors of rooms in scope are passed to CountedMovements, so movements of rooms
        // outside the scope do not count toward this chart.
        var scopeAnchors = allAnchors
            .Where(kv => scopeRooms.Any(r => r.PlatformCode == kv.Key))
            .ToDictionary(kv => kv.Key, kv => kv.Value, StringComparer.Ordinal);
        var movements = BankrollMath.CountedMovements(all, scopeAnchors);
        // For a single room or a currency group, poker results are collected room by room and
        // concatenated. For all rooms a single call with a null platform is made. Both paths pass
        // the full anchor map.
        IReadOnlyList<(string, long)> poker = !string.IsNullOrEmpty(chartPlatform)
            ? scopeRooms.SelectMany(r => BankrollMath.PokerByDate(heroResults, allAnchors, BankrollRoomCatalog.SourceOf, r.PlatformCode)).ToList()
            : BankrollMath.PokerByDate(heroResults, allAnchors, BankrollRoomCatalog.SourceOf, null);

        var balances = BankrollMath.BuildBalanceSeries(movements, poker).ToList();
        if (chartWindow > 0)
        {
            // The cutoff is the local date minus chartWindow days, written as yyyy-MM-dd.
            // Comparing such strings ordinally gives the same order as comparing the dates, so the
            // filter keeps the points on or after the cutoff.
            var cutoffIso = DateTime.Now.Date.AddDays(-chartWindow).ToString("yyyy-MM-dd");
            balances = balances.Where(p => string.CompareOrdinal(p.DateIso, cutoffIso) >= 0).ToList();
        }

        var points = new List<PnlPoint>();
        var ticks = new List<(int, string)>();
        if (balances.Count > 0)
        {
            // In all-time mode a zero point is added the day before the first balance so the line
            // starts from zero. Every later tick index is then shifted by one to line up with its
            // point.
            int offset = 0;
            if (chartWindow == 0)
            {
                var first = ParseDate(balances[0].DateIso).GetValueOrDefault();
                points.Add(new PnlPoint(first.AddDays(-1), Money.Of(0, currency)));
                offset = 1;
            }
            // Movement timestamps are cut to their first 10 characters to match the day format of
            // DateIso, so ticks are placed only on days with a movement.
            var movementDays = movements
                .Select(m => m.OccurredAt.Length >= 10 ? m.OccurredAt.Substring(0, 10) : m.OccurredAt)
                .ToHashSet(StringComparer.Ordinal);
            for (int i = 0; i < balances.Count; i++)
            {
                var day = ParseDate(balances[i].DateIso).GetValueOrDefault();
                points.Add(new PnlPoint(day, Money.Of(balances[i].BankrollCents, currency)));
                if (movementDays.Contains(balances[i].DateIso))
                    ticks.Add((i + offset, day.ToString("dd/MM", Inv)));
            }
            // More than 10 ticks are thinned to about 10. For example, 23 ticks give a step of
            // ceil(2.3) = 3, keeping indices 0, 3, …, 21, which is 8 ticks.
            if (ticks.Count > 10)
            {
                int step = (int)Math.Ceiling(ticks.Count / 10d);
                ticks = ticks.Where((_, idx) => idx % step == 0).ToList();
            }
        }
        chartPoints = points;
        chartXTicks = ticks;
    }

    /// <summary>
    /// Setting the value rebuilds the chart at once, so a select change shows a new chart on the
    /// next render.
    /// </summary>
    private string ChartPlatform
    {
        get => chartPlatform;
        set { chartPlatform = value; BuildChart(heroResults); }
    }

    private int ChartWindow
    {
        get => chartWindow;
        set { chartWindow = value; BuildChart(heroResults); }
    }

    /// <summary>
    /// Picks the bankroll and the hand rows that match advPlatform, then asks BankrollFormatAdvice
    /// for the per-format advice. The Brm values and 500 are passed as they are.
    /// </summary>
    private void BuildAdvice()
    {
        advPlatform = Normalize(advPlatform);
        var group = GroupCurrency(advPlatform);
        // A currency group uses the overall total restricted to that currency. A platform uses
        // that room's balance, or zero when the room is no longer in the overview. "" uses the
        // overall total, which may span currencies.
        Money bankroll = group is { } groupCurrency
            ? overview.Total.In(groupCurrency)
            : !string.IsNullOrEmpty(advPlatform)
                ? overview.Rooms.FirstOrDefault(r => r.PlatformCode == advPlatform)?.Balance ?? Money.Zero
                : overview.Total;
        // Hand rows are narrowed only for a currency group. For a single room the room code is
        // passed separately below and the builder receives every row.
        IEnumerable<HeroResultRow> rows = group is { } rowCurrency
            ? heroResults.Where(r => r.Currency == rowCurrency)
            : heroResults;
        // A room code is passed only for a single platform. Both "" and currency groups pass null.
        string? room = !group.HasValue && !string.IsNullOrEmpty(advPlatform) ? advPlatform : null;
        advice = BankrollFormatAdvice.Build(rows, room, bankroll, Stats, new Brm(50, 30, 25), 500);
        // When the bankroll has no single currency, the note falls back to the default Currency.
        adviceCurrency = bankroll.Currency.GetValueOrDefault();
    }

    private string AdvPlatform
    {
        get => advPlatform;
        set { advPlatform = value; BuildAdvice(); }
    }

    /// <summary>
    /// A null winrate makes both comparisons false, so such rows get no color class. The same holds
    /// for zero.
    /// </summary>
    private static string WrClass(AdviceRow r) =>
        r.Winrate > 0 ? "green" : r.Winrate < 0 ? "bordeaux" : "";

    private static string NumCls(Money m) =>
        m.Sign > 0 ? "green" : m.Sign < 0 ? "bordeaux" : "";

    /// <summary>
    /// Known positive verdicts map to green and cautionary ones to amber. Every other code,
    /// including unknown ones, maps to bordeaux.
    /// </summary>
    private static string VerdictClass(string verdictCode) => verdictCode switch
    {
        "bankroll.verdict.dominate" or "bankroll.verdict.beat" or "bankroll.verdict.can_move_up" => "green",
        "bankroll.verdict.beat_unstable" or "bankroll.verdict.survive" or "bankroll.verdict.likely_variance" or "bankroll.verdict.basics_to_review" => "amber",
        _ => "bordeaux",
    };

    /// <summary>
    /// The dates are turned into yyyy-MM-dd strings for FilterMovements. Sorting OccurredAt
    /// ordinally in descending order puts the newest first because the timestamps are ISO text.
    /// </summary>
    private void ApplyFilters()
    {
        string? from = dateFrom?.ToString("yyyy-MM-dd");
        string? to = dateTo?.ToString("yyyy-MM-dd");
        filtered = BankrollMath.FilterMovements(all, roomFilter, typeFilter, from, to)
            .OrderByDescending(m => m.OccurredAt, StringComparer.Ordinal)
            .ToList();
    }

    /// <summary>
    /// Each filter setter re-applies all filters at once, so the register updates as soon as a
    /// select or date changes.
    /// </summary>
    private string RoomFilter
    {
        get => roomFilter;
        set { roomFilter = value; ApplyFilters(); }
    }

    private string TypeFilter
    {
        get => typeFilter;
        set { typeFilter = value; ApplyFilters(); }
    }

    private DateOnly? DateFrom
    {
        get => dateFrom;
        set { dateFrom = value; ApplyFilters(); }
    }

    private DateOnly? DateTo
    {
        get => dateTo;
        set { dateTo = value; ApplyFilters(); }
    }

    /// <summary>
    /// The fields are written directly instead of through the four properties, so the list is
    /// filtered once instead of four times.
    /// </summary>
    private void ResetFilters()
    {
        roomFilter = typeFilter = "";
        dateFrom = dateTo = null;
        ApplyFilters();
    }

    /// <summary>
    /// Catalog rooms come first with their labels. A platform code seen only in movements is added
    /// with the code as its own label, and TryAdd keeps the catalog label when both exist. The
    /// result is sorted by label, ignoring case.
    /// </summary>
    private List<(string, string)> RoomOptions()
    {
        var rooms = new Dictionary<string, string>(StringComparer.Ordinal);
        foreach (var room in BankrollRoomCatalog.All)
            rooms[room.Code] = room.Label;
        foreach (var m in all)
            rooms.TryAdd(m.PlatformCode, m.PlatformCode);
        return rooms
            .Select(kv => (kv.Key, kv.Value))
            .OrderBy(x => x.Value, StringComparer.OrdinalIgnoreCase)
            .ToList();
    }

    private static string RoomLabel(string code) => BankrollRoomCatalog.LabelOf(code);

    private string RoomDraft
    {
        get => roomDraft;
        set { roomDraft = value; FixType(); }
    }

    /// <summary>
    /// Works out which types the dialog may offer for roomDraft, ignoring the movement being
    /// edited. A room with no other movement allows only "initial". Otherwise "initial" is offered
    /// only if the room does not have one yet, followed by the other four types. When editing, the
    /// current type is put first if it is missing, so the select can still show it.
    /// </summary>
    private IEnumerable<string> AvailableTypes()
    {
        var room = roomDraft.Trim();
        var existing = all.Where(m => m.PlatformCode == room && m.Id != editingId).ToList();
        var types = new List<string>();
        if (existing.Count == 0)
        {
            types.Add("initial");
        }
        else
        {
            if (!existing.Any(m => m.MovementType == "initial"))
                types.Add("initial");
            types.AddRange(new[] { "deposit", "withdrawal", "bonus", "rakeback" });
        }
        if (editingId != null && !types.Contains(typeDraft))
            types.Insert(0, typeDraft);
        return types;
    }

    /// <summary>
    /// Keeps typeDraft valid after a room change. For example, switching to a room with no
    /// movements forces "initial".
    /// </summary>
    private void FixType()
    {
        var types = AvailableTypes().ToList();
        if (!types.Contains(typeDraft))
            typeDraft = types.FirstOrDefault() ?? "deposit";
    }

    /// <summary>
    /// Resets the feedback and fills the drafts. For a new movement, editingId and roomDraft must
    /// be set before AvailableTypes runs, because that method reads both. For an existing movement
    /// the stored cents become a positive amount, for example -2550 becomes 25.50, and an
    /// unparsable date falls back to today.
    /// </summary>
    private void OpenModal(BankrollMovement? m)
    {
        feedback = null;
        if (m is null)
        {
            editingId = null;
            // When RoomOptions is empty, FirstOrDefault returns a default tuple whose Item1 is
            // null, and the fallback turns it into "".
            roomDraft = RoomOptions().FirstOrDefault().Item1 ?? "";
            typeDraft = AvailableTypes().FirstOrDefault() ?? "deposit";
            amountDraft = 0m;
            dateDraft = DateOnly.FromDateTime(DateTime.Today);
            noteDraft = "";
        }
        else
        {
            editingId = m.Id;
            roomDraft = m.PlatformCode;
            typeDraft = m.MovementType;
            amountDraft = Math.Abs(m.AmountCents) / 100m;
            dateDraft = ParseDate(m.OccurredAt) ?? DateOnly.FromDateTime(DateTime.Today);
            noteDraft = m.Note ?? "";
        }
        modalOpen = true;
    }

    /// <summary>
    /// Only hides the dialog. The drafts stay as they were and are overwritten by the next
    /// OpenModal.
    /// </summary>
    private void CloseModal()
    {
        modalOpen = false;
    }

    /// <summary>
    /// Validates the draft in order, and on the first failure stores a message and returns with the
    /// dialog still open. The checks are: a room is set, the amount is above zero, the date is not
    /// in the future, a room's first movement is "initial", a room has at most one "initial", and a
    /// withdrawal needs funding on or before its date. The movement being edited is left out of
    /// these checks.
    /// </summary>
    private void Submit()
    {
        var room = roomDraft.Trim();
        if (string.IsNullOrEmpty(room))
        {
            feedback = L["bankroll.msg.room_required"];
            return;
        }
        if (amountDraft <= 0m)
        {
            feedback = L["bankroll.msg.amount_invalid"];
            return;
        }
        if (dateDraft > DateOnly.FromDateTime(DateTime.Today))
        {
            feedback = L["bankroll.msg.date_future"];
            return;
        }
        // Movements are stored at midnight on the chosen day, so comparisons and the 10-character
        // day cuts elsewhere work on the date alone.
        var occurredAt = dateDraft.ToString("yyyy-MM-dd") + "T00:00:00";
        var roomMovements = all.Where(x => x.PlatformCode == room && x.Id != editingId).ToList();
        if (roomMovements.Count == 0 && typeDraft != "initial")
        {
            feedback = L["bankroll.msg.first_initial"];
            return;
        }
        if (typeDraft == "initial" && roomMovements.Any(x => x.MovementType == "initial"))
        {
            feedback = L["bankroll.msg.initial_exists"];
            return;
        }
        if (typeDraft == "withdrawal" && !BankrollMath.RoomHasFundingOnOrBefore(roomMovements, occurredAt))
        {
            feedback = L["bankroll.msg.withdrawal_needs_funding"];
            return;
        }
        // The decimal amount becomes cents, rounding halves away from zero, so 12.345 becomes
        // 1235. Withdrawals are then negated.
        long cents = (long)Math.Round(amountDraft * 100m, MidpointRounding.AwayFromZero);
        if (typeDraft == "withdrawal")
            cents = -cents;
        string? note = string.IsNullOrWhiteSpace(noteDraft) ? null : noteDraft.Trim();
        // The stored currency code comes from the catalog for the room, not from any choice in the
        // dialog.
        var currencyCode = Currencies.Code(BankrollRoomCatalog.CurrencyOf(room));
        // A new movement is sent with an empty id. An edit reuses editingId. Either way Reload
        // refreshes every view afterwards.
        if (editingId == null)
            Bank.AddMovement(new BankrollMovement("", room, typeDraft, cents, currencyCode, occurredAt, note));
        else
            Bank.UpdateMovement(new BankrollMovement(editingId, room, typeDraft, cents, currencyCode, occurredAt, note));
        modalOpen = false;
        Reload();
    }

    /// <summary>
    /// askDelete is cleared before deleting so the dialog closes, and the local copy keeps the
    /// target for the call.
    /// </summary>
    private void ConfirmDelete()
    {
        var target = askDelete;
        askDelete = null;
        if (target is null)
            return;
        Bank.DeleteMovement(target.Id);
        Reload();
    }

    /// <summary>
    /// If the room's anchor movement is found in all, it opens for editing. Otherwise a new draft
    /// is opened for that room with type "initial". The fields are set directly after OpenModal, so
    /// FixType does not run on them.
    /// </summary>
    private void EditAnchor(BankrollRoomView r)
    {
        var anchor = r.AnchorMovementId == null ? null : all.FirstOrDefault(x => x.Id == r.AnchorMovementId);
        if (anchor is not null)
        {
            OpenModal(anchor);
            return;
        }
        OpenModal(null);
        roomDraft = r.PlatformCode;
        typeDraft = "initial";
    }

    /// <summary>
    /// Returns null both when no entry exists and when the stored entry is null because the text
    /// was not parsable.
    /// </summary>
    private decimal? ReconRaw(BankrollRoomView r) =>
        reconInput.TryGetValue(r.PlatformCode, out var value) ? value : null;

    private string ReconValue(BankrollRoomView r) =>
        ReconRaw(r)?.ToString(CultureInfo.InvariantCulture) ?? "";

    /// <summary>
    /// The text is parsed with the invariant culture, which matches the dot-decimal value of a
    /// number input, for example "1234.5" becomes 1234.5. Text that fails to parse stores null,
    /// which hides the badge.
    /// </summary>
    private void SetRecon(BankrollRoomView r, string? s)
    {
        reconInput[r.PlatformCode] = decimal.TryParse(s, NumberStyles.Number, CultureInfo.InvariantCulture, out var value)
            ? value
            : null;
    }

    /// <summary>
    /// Converts the typed amount to cents the same way Submit does and compares it with the room's
    /// computed balance. A match shows the localized match label. Otherwise it shows "Δ" with the
    /// signed difference from Reconcile in the room's currency.
    /// </summary>
    private (string Text, bool Match)? ReconBadge(BankrollRoomView r)
    {
        if (ReconRaw(r) is not { } real)
            return null;
        var recon = BankrollMath.Reconcile(r.BalanceCents, (long)Math.Round(real * 100m, MidpointRounding.AwayFromZero));
        return recon.Match
            ? (L["bankroll.recon.match"], true)
            : ("Δ " + MoneyText.Signed(r.InCurrency(recon.DeltaCents)), false);
    }

    /// <summary>
    /// Does nothing without a parsable typed value. Otherwise it stores the value as a snapshot
    /// stamped with local time, then reloads so the last check date updates.
    /// </summary>
    private void SaveSnapshot(BankrollRoomView r)
    {
        if (ReconRaw(r) is not { } real)
            return;
        long cents = (long)Math.Round(real * 100m, MidpointRounding.AwayFromZero);
        Bank.AddSnapshot(new BankrollSnapshot("", r.PlatformCode, cents, NowIso(), null));
        Reload();
    }

    /// <summary>
    /// Local time without an offset, in the same ISO style as movement timestamps.
    /// </summary>
    private static string NowIso() => DateTime.Now.ToString("yyyy-MM-ddTHH:mm:ss");

    /// <summary>
    /// Known types map to localized labels. Any other value is shown as it is.
    /// </summary>
    private string TypeLabel(string type) => type switch
    {
        "initial" => L["bankroll.type.initial"],
        "deposit" => L["bankroll.type.deposit"],
        "withdrawal" => L["bankroll.type.withdrawal"],
        "bonus" => L["bankroll.type.bonus"],
        "rakeback" => L["bankroll.type.rakeback"],
        _ => type,
    };

    /// <summary>
    /// Only the first 10 characters are parsed, so a timestamp with a time part gives just its
    /// date. Text that is too short or not a date returns null.
    /// </summary>
    private static DateOnly? ParseDate(string iso)
    {
        var text = iso.Length >= 10 ? iso.Substring(0, 10) : iso;
        return DateOnly.TryParse(text, CultureInfo.InvariantCulture, DateTimeStyles.None, out var date) ? date : null;
    }

    /// <summary>
    /// Text that cannot be parsed is shown unchanged. The slashes in the format follow the current
    /// culture's date separator.
    /// </summary>
    private static string DateText(string iso) =>
        ParseDate(iso) is { } date ? date.ToString("dd/MM/yyyy") : iso;

    private static string TodayIso => DateOnly.FromDateTime(DateTime.Today).ToString("yyyy-MM-dd");

    /// <summary>
    /// Zero counts as positive here, unlike NumCls, which gives zero no class.
    /// </summary>
    private static string AmtClass(long cents) => cents < 0 ? "bk-amt-neg" : "bk-amt-pos";

    /// <summary>
    /// With one currency or none, a single percentage is shown. With several, one percentage per
    /// currency is shown, each prefixed by its symbol and joined with " · ".
    /// </summary>
    private string YieldText()
    {
        var currencies = overview.TotalFunds.PresentCurrencies;
        if (currencies.Count <= 1)
            return Yield(overview.TotalFunds, overview.TotalPoker);
        return string.Join(" · ", currencies.Select(c =>
            Currencies.Symbol(c) + " " + Yield(overview.TotalFunds.In(c), overview.TotalPoker.In(c))));
    }

    /// <summary>
    /// Returns a dash when funds have no single-currency cents, are zero or negative, or when the
    /// poker result has no single-currency cents. For example, funds of 200000 cents and poker of
    /// -15000 cents give -7.5, shown as "-7.5%".
    /// </summary>
    private static string Yield(Money funds, Money poker)
    {
        if (funds.Cents is not { } fundsCents || fundsCents <= 0 || poker.Cents is not { } pokerCents)
            return "—";
        double pct = (double)pokerCents / fundsCents * 100d;
        return (pct >= 0 ? "+" : "-") + Math.Abs(pct).ToString("0.0", Inv) + "%";
    }

    /// <summary>
    /// The currency comes from the catalog for the movement's platform, not from the movement's
    /// stored currency code.
    /// </summary>
    private static Money MovementMoney(BankrollMovement m) =>
        Money.Of(m.AmountCents, BankrollRoomCatalog.CurrencyOf(m.PlatformCode));

    /// <summary>
    /// Returns the distinct room currencies in order, joined by " / ". With no rooms it returns the
    /// default currency's code, so the meta text is never empty.
    /// </summary>
    private string CurrencyCodes()
    {
        var codes = overview.Rooms
            .Select(r => r.Currency)
            .Distinct()
            .Order()
            .Select(c => Currencies.Code(c))
            .ToList();
        return codes.Count != 0 ? string.Join(" / ", codes) : Currencies.Code(default(Currency));
    }

    /// <summary>
    /// An iterator that is rebuilt from the current overview on every call. The two label keys let
    /// the chart and the advice use their own wording for the same option values.
    /// </summary>
    private IEnumerable<(string, string)> AllRoomsOptions(string labelKey, string currencyKey)
    {
        var currencies = overview.Total.PresentCurrencies;
        if (currencies.Count <= 1)
        {
            yield return ("", L[labelKey]);
        }
        else
        {
            foreach (var c in currencies)
                yield return (AllInPrefix + Currencies.Code(c), string.Format(L[currencyKey], Currencies.Code(c)));
        }
        foreach (var room in overview.Rooms)
            yield return (room.PlatformCode, RoomLabel(room.PlatformCode));
    }

    /// <summary>
    /// Returns null for any value without the prefix, including "" and plain platform codes.
    /// Otherwise the rest of the value goes to Currencies.FromCode.
    /// </summary>
    private static Currency? GroupCurrency(string value)
    {
        if (!value.StartsWith(AllInPrefix, StringComparison.Ordinal))
            return null;
        return Currencies.FromCode(value.Substring(AllInPrefix.Length));
    }

    /// <summary>
    /// Only option values are compared, and those are the same for the chart and the advice, so the
    /// chart label keys work for both. An unknown value becomes the first option: "" with one
    /// currency or none, or the first currency group when there are several.
    /// </summary>
    private string Normalize(string value)
    {
        if (!AllRoomsOptions("bankroll.chart.all_rooms", "bankroll.chart.all_rooms_currency").Any(o => o.Item1 == value))
            return AllRoomsOptions("bankroll.chart.all_rooms", "bankroll.chart.all_rooms_currency").First().Item1;
        return value;
    }
}
