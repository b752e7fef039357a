using MelraNo.Core.Hands;
using MelraNo.Core.Overlay;
using MelraNo.Core.Parsing;
using MelraNo.Core.Players;
using MelraNo.Core.Tracking;

namespace MelraNo.Data;

/// <summary>
/// Observes the live capture session (tracked tables, new hands, seatings) and keeps the
/// derived dashboard model (<see cref="LiveSession"/>) fresh: the player's hands of the
/// current sitting per tracked table, resolved seating opponents with format-adapted labels.
/// </summary>
public sealed class LiveSessionService : IDisposable
{
    // A pause longer than SittingGap separates two sittings of the same table; hands are
    // queried no further back than MaxLookback.
    private static readonly TimeSpan SittingGap = TimeSpan.FromMinutes(45);
    private static readonly TimeSpan MaxLookback = TimeSpan.FromHours(24);
    private readonly HandsRepository _hands;
    private readonly StatsRepository _stats;
    private readonly LiveTableSet _tracker;
    private readonly LiveSeatingService _seating;
    private readonly StatsRebuildStatus _rebuild;
    private readonly Func<DateTime> _now;

    /// <summary>Notifies the UI that <see cref="Current"/>/<see cref="Boxes"/> have changed.</summary>
    public event Action? Updated;

    public IReadOnlyList<LiveTableView> Current { get; private set; } = Array.Empty<LiveTableView>();
    public IReadOnlyList<LiveSessionBox> Boxes { get; private set; } = Array.Empty<LiveSessionBox>();
    private readonly Dictionary<string, DateTime> _openedAt = new(StringComparer.Ordinal);
    private readonly Dictionary<string, TableSeating> _seatingByTable = new(StringComparer.Ordinal);
    private readonly LiveSessionBoard _board = new();

    public LiveSessionService(
        HandsRepository hands,
        StatsRepository stats,
        LiveTableSet tracker,
        LiveSeatingService seating,
        StatsRebuildStatus rebuild,
        Func<DateTime>? now = null)
    {
        _hands = hands;
        _stats = stats;
        _tracker = tracker;
        _seating = seating;
        _rebuild = rebuild;
        // Opening times and the lookback window both come from this clock.
        _now = now ?? (() => DateTime.Now);

        // Tables already tracked at construction are stamped with the construction time.
        foreach (var tt in tracker.Tables)
            _openedAt.TryAdd(tt.Table.TableKey, _now());

        tracker.TableAppeared += OnTableOpened;
        tracker.TableGone += OnTableClosed;
        seating.SeatingChanged += OnSeatingChanged;
        rebuild.Changed += Rebuild;
        // Handlers are attached before the first build, and Dispose detaches all four.
        Rebuild();
    }

    public void Refresh() => Rebuild();

    private void OnTableOpened(TableRef table)
    {
        // TryAdd keeps the first opening time if the same table appears again while it is still
        // tracked.
        _openedAt.TryAdd(table.TableKey, _now());
        Rebuild();
    }

    private void OnTableClosed(TableRef table)
    {
        var key = table.TableKey;
        // Freeze the table's last view as a closed box before it leaves the live picture.
        var status = Current.FirstOrDefault(v => string.Equals(v.TableName, key, StringComparison.Ordinal));
        // The view must be captured before the key is removed and Rebuild replaces Current without
        // this table.
        _board.Close(status, _now());
        _openedAt.Remove(key);
        _seatingByTable.Remove(key);
        Rebuild();
    }

    /// <summary>Removes a CLOSED session box (user-dismissed history). Live boxes ignore it.</summary>
    public bool RemoveClosedSession(string id)
    {
        if (!_board.RemoveClosed(id))
            return false;
        // Recomposes from the existing Current without querying hands again.
        Boxes = _board.Compose(Current);
        Updated?.Invoke();
        return true;
    }

    private void OnSeatingChanged(TableSeating ts)
    {
        _seatingByTable[ts.Table.TableKey] = ts;
        Rebuild();
    }

    private void Rebuild()
    {
        var all = new List<LiveHandRow>();
        var opponentsByTable = new Dictionary<string, IReadOnlyList<LiveOpponentView>>(StringComparer.Ordinal);
        // Query the widest window; <see cref="LiveSession.CurrentSittingByFile"/> then trims each
        // table's hands to its current sitting. The hero's win/loss and session time are per sitting.
        var since = (_now() - MaxLookback).ToString("yyyy-MM-ddTHH:mm:ss");
        // Only tables still open are queried, so closed tables drop out of Current.
        foreach (var table in _openedAt.Keys)
        {
            var rows = _hands.ListLiveHands(table, since);
            // Current sitting only: the hands of the latest window file; hands from older
            // files are history, not the live sitting.
            var sitting = LiveSession.CurrentSittingByFile(rows, SittingGap);
            all.AddRange(sitting);

            // A table without a seating gets no entry, and Build then gives it an empty opponent
            // list.
            if (_seatingByTable.TryGetValue(table, out var ts))
                opponentsByTable[table] = ResolveOpponents(ts);
        }

        Current = LiveSession.Build(all, opponentsByTable, 20);
        Boxes = _board.Compose(Current);
        Updated?.Invoke();
    }

    private IReadOnlyList<LiveOpponentView> ResolveOpponents(TableSeating ts)
    {
        var platform = ts.Table.PlatformCode;
        var list = new List<LiveOpponentView>();
        foreach (var e in ts.Seating.Seats)
        {
            if (e.IsHero) continue; // hero on top
            // With no format there are no counters: vpipOpp is 0 and every stat is None.
            var fc = ts.Format is not null ? _stats.OpponentIn(platform, e.Name, ts.Format) : null;
            var counters = fc?.Counters;
            var vpipOpp = counters is not null && counters.TryGetValue("VPIP", out var v) ? v.Opp : 0;
            // The VPIP opportunity count decides whether any stat is shown for this opponent.
            var shows = StatReliability.ShowsStats(vpipOpp);

            LiveStat Stat(string code)
            {
                // None when stats are hidden, the counter is missing, or it has no opportunities.
                if (!shows || counters is null || !counters.TryGetValue(code, out var c) || c.Opp <= 0)
                    return LiveStat.None;
                // Example: 1 of 8 is 12.5 and rounds to 13; 7 of 30 rounds to 23.
                var pct = (int)Math.Round((double)c.Num / c.Opp * 100, MidpointRounding.AwayFromZero);
                return new LiveStat(pct, c.Opp);
            }

            var vpip = Stat("VPIP");
            var pfr = Stat("PFR");
            var profile = FormatProfiles.For(ts.Format);
            // Hidden stats reach the classifier as null.
            var type = OpponentClassifier.Classify(
                profile,
                vpip.Pct.HasValue ? vpip.Pct.Value : null,
                pfr.Pct.HasValue ? pfr.Pct.Value : null);
            var pid = PlayerId.Of(platform, e.Name);
            list.Add(new LiveOpponentView(
                pid,
                platform,
                e.Name,
                type,
                shows,
                vpipOpp,
                vpip,
                pfr,
                Stat("PREFLOP_GAP"),
                Stat("THREE_BET"),
                Stat("CBET_FLOP"),
                Stat("WTSD"))
            {
                Format = ts.Format,
            });
        }
        return list;
    }

    public void Dispose()
    {
        _tracker.TableAppeared -= OnTableOpened;
        _tracker.TableGone -= OnTableClosed;
        _seating.SeatingChanged -= OnSeatingChanged;
        _rebuild.Changed -= Rebuild;
    }
}
