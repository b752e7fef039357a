using Microsoft.AspNetCore.Components;
using MelraNo.Core.Hands;
using MelraNo.Core.Localization;
using MelraNo.Core.Metrics;
using MelraNo.Core.Parsing;
using MelraNo.Core.Players;
using MelraNo.Data;
using MelraNo.Ui.Localization;
using MelraNo.Ui.Services;

namespace MelraNo.Ui.Pages;

/// Opponents view: searchable / filterable list + per-player detail with stats and private notes.
public partial class Avversari : ComponentBase, IDisposable
{
    /// One player, shown with a single format — primary by default, or the one picked in the detail.
    private sealed record OppView(OpponentFormatsRow Row, FormatCounters? Shown)
    {
        public string Id => Row.Id;
        public string PlatformCode => Row.PlatformCode;
        public string Nickname => Row.Nickname;
        public string? Note => Row.Note;
        /// <summary>
        /// An absent shown format reads as an empty counter set, so lookups return no value instead
        /// of throwing.
        /// </summary>
        public IReadOnlyDictionary<string, MetricCounter> Counters => Shown?.Counters ?? NoCounters;
        public FormatProfile? Profile => Shown?.Profile;
        /// The shown format has no profile (it fell back to an average): no type line.
        public bool Silent => Shown is not null && Profile is null;
    }

    private static readonly IReadOnlyDictionary<string, MetricCounter> NoCounters = new Dictionary<string, MetricCounter>();

    private List<OppView> all = new();
    private List<OppView> filtered = new();
    private string[] platforms = Array.Empty<string>();

    private string search = "";
    private string platformFilter = "", typeFilter = "";
    private string noteDraft = "";
    private bool withStatsOnly = true;

    private OppView? selected;
    private LiveSessionService? liveSession;

    [Inject] private HandParserRegistry Registry { get; set; } = default!;
    [Inject] private StatsRebuildStatus Rebuild { get; set; } = default!;
    [Inject] private MelraNo.Ui.Services.ILiveSystemsHost Host { get; set; } = default!;
    [Inject] private ILocalizer L { get; set; } = default!;
    [Inject] private Microsoft.JSInterop.IJSRuntime JS { get; set; } = default!;
    [Inject] private Data.PlayersRepository Players { get; set; } = default!;

    /// Pre-select an opponent (from the Tracker).
    [Parameter, SupplyParameterFromQuery(Name = "player")] public string? PlayerQuery { get; set; }
    [Parameter, SupplyParameterFromQuery(Name = "format")] public string? FormatQuery { get; set; }

    private bool IsSearching => !string.IsNullOrWhiteSpace(search) || !string.IsNullOrEmpty(platformFilter) || !string.IsNullOrEmpty(typeFilter);

    protected override void OnInitialized()
    {
        Reload();
        SelectFromQuery();
        // Refresh the list and keep the selected player's shown format when live sessions land.
        liveSession = Host.LiveSession;
        // Both events share one handler; Dispose must unsubscribe both, since the services can
        // outlive this page.
        if (liveSession != null) liveSession.Updated += OnLiveUpdated;
        Rebuild.Changed += OnLiveUpdated;
    }

    private void Reload()
    {
        all = Players.ListOpponentFormats().Select(r => new OppView(r, r.Primary)).ToList();
        platforms = Platforms(all);
        // The badge marks the contextual format; without one, the prevalent format is the reference.
        withStatsCount = all.Count(HasStats);
        // Ties on count are broken by label in ordinal order so the reference format, and with it
        // the badges, stays stable across reloads. With no formatted primaries it is null, and
        // every formatted row gets a badge.
        prevalentFormat = all.Where(o => o.Shown?.Format != null)
            .GroupBy(o => o.Shown!.Format!.Label, StringComparer.Ordinal)
            .OrderByDescending(g => g.Count()).ThenBy(g => g.Key, StringComparer.Ordinal)
            .Select(g => g.Key).FirstOrDefault();
        ApplyFilters();
    }

    /// Distinct platforms across all opponents, drawn from the data itself.
    private static string[] Platforms(IEnumerable<OppView> rows) => rows.Select(o => o.PlatformCode).Distinct().ToArray();

    private string? FormatBadge(OppView o)
    {
        var f = o.Shown?.Format;
        // Only formats differing from the prevalent one get a badge, keeping the list quiet for
        // the common case.
        return f is not null && f.Label != prevalentFormat ? FormatNames.Short(L, f) : null;
    }

    /// The format picker in the detail panel: switching between an opponent's formats without
    /// opening them one by one.
    private static OppView WithFormat(OpponentFormatsRow row, string label) =>
        new(row, row.Formats.FirstOrDefault(f => f.Format?.Label == label) ?? row.Primary);

    private void SelectFormat(FormatCounters format)
    {
        if (selected is null) return;
        selected = selected with { Shown = format };
    }

    // Re-read the list from the DB, keeping the selected player (and the format being viewed).
    private void OnLiveUpdated() => InvokeAsync(() =>
    {
        var keep = selected?.Id;
        var format = selected?.Shown?.Format?.Label;
        Reload();
        // Reload rebuilds every view on its primary format, so the viewed format is re-applied by
        // label. If the player is gone, the selection clears; if the label no longer exists,
        // WithFormat falls back to Primary.
        if (keep != null) selected = all.FirstOrDefault(o => o.Id == keep) is { } o ? WithFormat(o.Row, format) : null;
        StateHasChanged();
    });

    private void SelectFromQuery()
    {
        if (string.IsNullOrEmpty(PlayerQuery)) return;
        var o = all.FirstOrDefault(x => x.Id == PlayerQuery);
        if (o is null) return;
        // Filters are cleared so the pre-selected player cannot be hidden by a leftover search or
        // room filter.
        search = ""; platformFilter = ""; typeFilter = "";
        // A player arriving from the Tracker with too small a sample would be invisible under the
        // default stats-only group, so the group is widened first.
        if (!HasStats(o)) withStatsOnly = false;
        ApplyFilters();
        Select(o);
        // From the Tracker: open the format in play, not the primary one.
        if (!string.IsNullOrEmpty(FormatQuery)) selected = WithFormat(o.Row, FormatQuery);
    }

    public void Dispose()
    {
        if (liveSession != null) liveSession.Updated -= OnLiveUpdated;
        Rebuild.Changed -= OnLiveUpdated;
    }

    /// Switches the grouping mode and re-applies the filters. No-op when it's already active.
    private void SetWithStatsOnly(bool value)
    {
        // Skipping the redundant ApplyFilters keeps repeated clicks on the active tab from
        // rebuilding the list.
        if (withStatsOnly == value) return;
        withStatsOnly = value;
        ApplyFilters();
    }

    /// At least one metric above the significance threshold — the opponent has a usable profile.
    private static bool HasStats(OppView o) => StatReliability.ShowsStats(Sample(o));

    private int withStatsCount, hiddenByGroup;
    /// The most prevalent format across all opponents' primaries (the reference for the list badges).
    private string? prevalentFormat;

    private void ApplyFilters()
    {
        IEnumerable<OppView> r = all;
        // Matching is a case-insensitive substring of the nickname; surrounding spaces in the
        // query are ignored.
        if (!string.IsNullOrWhiteSpace(search)) r = r.Where(o => o.Nickname.Contains(search.Trim(), StringComparison.OrdinalIgnoreCase));
        if (!string.IsNullOrEmpty(platformFilter)) r = r.Where(o => o.PlatformCode == platformFilter);
        // A type value that doesn't parse is treated as no type filter.
        if (!string.IsNullOrEmpty(typeFilter) && Enum.TryParse<OpponentType>(typeFilter, out var t))
            r = r.Where(o => TypeOf(o) == t);
        var matching = r.ToList();
        // Counted before the stats-only cut so the "hidden matches" hint can say how many search
        // hits the group toggle hides, e.g. 7 matches, 4 with stats, 3 hidden.
        filtered = withStatsOnly ? matching.Where(HasStats).ToList() : matching;
        hiddenByGroup = matching.Count - filtered.Count;
    }

    private string Search { get => search; set { search = value; ApplyFilters(); } }
    private string PlatformFilter { get => platformFilter; set { platformFilter = value; ApplyFilters(); } }
    private string TypeFilter { get => typeFilter; set { typeFilter = value; ApplyFilters(); } }

    private void ResetFilters()
    {
        search = ""; platformFilter = ""; typeFilter = "";
        withStatsOnly = true;
        ApplyFilters();
    }

    private void Select(OppView o) { selected = o; noteDraft = o.Note ?? ""; noteSaved = false; }
    private bool noteSaved;

    private void SaveNote()
    {
        if (selected is null) return;
        Players.SetNote(selected.Id, noteDraft);
        // The local copy mirrors the stored form: whitespace-only drafts become null, so the list
        // dot and draft prefill match a fresh reload.
        var row = selected.Row with { Note = string.IsNullOrWhiteSpace(noteDraft) ? null : noteDraft.Trim() };
        var i = all.FindIndex(o => o.Id == selected.Id);
        if (i >= 0) all[i] = all[i] with { Row = row };
        selected = selected with { Row = row };
        noteSaved = true;
        // Re-filtering is needed because filtered holds the old OppView instances; without it, the
        // list would keep showing the pre-save note.
        ApplyFilters();
    }

    private readonly record struct CardBadge(string Label, string? Val, string Color);

    private CardBadge? Reliability(int hands)
    {
        // A zero sample shows no badge at all, rather than one claiming low reliability.
        if (hands <= 0) return null;
        var band = StatReliability.Band(hands);
        // Badges appear only below the medium band; at medium or above, and with no hands, nothing
        // is shown.
        if (band >= ReliabilityBand.Medium) return null;
        return new CardBadge(
            L[ReliabilityText.BandKey(band)],
            null,
            band == ReliabilityBand.Low ? "red" : "gray");
    }

    /// <summary>
    /// Midpoints round away from zero, so 24.5 shows as 25 rather than banker's 24.
    /// </summary>
    private static int RoundPct(double p) => (int)Math.Round(p, MidpointRounding.AwayFromZero);

    private static readonly (string Code, string Label)[] DetailMetrics =
    {
        ("VPIP", "VPIP"), ("PFR", "PFR"), ("PREFLOP_GAP", "VPIP-PFR"),
        ("THREE_BET", "3-Bet"), ("FOLD_TO_THREE_BET", "Fold to 3-Bet"),
        ("CBET_FLOP", "C-Bet Flop"), ("FOLD_TO_CBET_FLOP", "Fold to C-Bet"),
        ("WTSD", "WTSD"),
    };

    // Delete confirmation state (opponent under confirmation, or null = dialog closed).
    private OppView? pendingDelete;

    private void DeleteOpponent(OppView o) => pendingDelete = o;

    private void CancelDelete() => pendingDelete = null;

    private void ConfirmDelete()
    {
        var o = pendingDelete;
        // Cleared before the null check so the dialog always closes, even on a repeated click.
        pendingDelete = null;
        if (o is null) return;
        Players.Delete(o.Id);
        all.RemoveAll(x => x.Id == o.Id);
        if (selected?.Id == o.Id) selected = null;
        // Platforms and the with-stats count are recomputed from the trimmed list instead of a
        // full Reload, which keeps the current filters and selection of other players.
        platforms = Platforms(all);
        withStatsCount = all.Count(HasStats);
        ApplyFilters();
    }

    private static IReadOnlyList<OpponentTip> Tips(OppView o) =>
        StatReliability.ShowsStats(Sample(o))
            ? OpponentTips.Build(o.Shown)
            : OpponentTips.Build(null);

    /// Tips backed by a sample that is shown but still below the medium reliability band.
    private static bool TipsAreWeak(OppView o) =>
        !o.Silent && StatReliability.ShowsStats(Sample(o)) && StatReliability.Band(Sample(o)) < ReliabilityBand.Medium;

    private static string TipCls(TipTone t) => t switch
    {
        TipTone.Good => "good",
        TipTone.Bad => "bad",
        _ => "neutral",
    };

    private static double? PctNum(OppView o, string code)
    {
        // A missing counter or zero opportunities yields null rather than dividing by zero;
        // callers render this as "-".
        if (!o.Counters.TryGetValue(code, out var c) || c.Opp <= 0) return null;
        // For example, 18 of 60 opportunities gives 30.0, shown as "30%".
        return 100d * c.Num / c.Opp;
    }

    private static string DetailValue(OppView o, string code)
    {
        if (!StatReliability.ShowsStats(Sample(o))) return "-";
        var p = PctNum(o, code);
        return p.HasValue ? $"{RoundPct(p.Value)}%" : "-";
    }

    private static string DetailTone(OppView o, string code)
    {
        if (!StatReliability.ShowsStats(Sample(o))) return "";
        var p = PctNum(o, code);
        if (!p.HasValue) return "";
        var opp = Opp(o, code);
        return ReliabilityText.ValueClass(MetricTone.For(o.Profile, code, RoundPct(p.Value), opp), opp);
    }

    private static int Opp(OppView o, string code) =>
        o.Counters.TryGetValue(code, out var c) ? c.Opp : 0;

    private string Reliability(OppView o, string code)
    {
        var opp = Opp(o, code);
        return opp != 0
            ? string.Format(L["rel.detail"], L[ReliabilityText.BandKey(StatReliability.Band(opp))], opp)
            : L["rel.none"];
    }

    /// The opponent's sample: the hands counted for VPIP.
    private static int Sample(OppView o) => Opp(o, "VPIP");

    private static OpponentType? TypeOf(OppView o) =>
        StatReliability.ShowsStats(Sample(o))
            ? OpponentClassifier.Classify(o.Profile, PctNum(o, "VPIP"), PctNum(o, "PFR"))
            : null;

    /// The reserved banner: which format's thresholds apply — stated only when a fallback
    /// (average ⇒ no type) would otherwise leave the opponent unexplained.
    private string? SilenceText(OppView o) =>
        o.Silent && o.Shown?.Format is { } f ? FormatNames.NoThresholds(L, f) : null;

    internal static string TypeLabel(OpponentType? t) => t switch
    {
        OpponentType.Tag => "TAG",
        OpponentType.Lag => "LAG",
        OpponentType.Fish => "Fish",
        OpponentType.Nit => "Nit",
        OpponentType.Lp => "LP",
        OpponentType.Maniac => "Maniac",
        _ => "?",
    };
}
