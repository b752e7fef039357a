/*
 * Feeds LiveTableSet lists of open windows and reads back its events as a log, to check when
 * tables and windows are announced, moved, hidden and dropped. Later tests wire LiveSeatingService
 * and OverlayManager to the same set and inspect what a recording renderer receives. Each Apply
 * call is a full snapshot of the windows on screen, so a window missing from a later call counts
 * as closed. A hand reaches a window through its table name, which matches the start of the window
 * title.
 */
using MelraNo.Core.Hands;
using MelraNo.Core.Metrics;
using MelraNo.Core.Overlay;
using MelraNo.Core.Parsing;
using MelraNo.Core.Parsing.Platforms.PokerStars;
using MelraNo.Core.Players;
using MelraNo.Core.Tracking;

namespace MelraNo.Tests.Tracking;

public class TrackingTests
{
    /// <summary>
    /// The table key is the text before " - " in this title, so it is Aldebaran, which is also the
    /// TableName that Hand() uses.
    /// </summary>
    private const string Title = "Aldebaran - €0.10/€0.20 EUR No Limit Hold'em";

    /// <summary>
    /// Every window is 1000×700 at top 0, and only left can vary, which the moved event reports.
    /// The process defaults to the PokerStars client; the first test shows that a matching title
    /// under another process is ignored.
    /// </summary>
    private static OpenWindow Win(nint handle, string title, int left = 0, bool obscured = false, string process = "PokerStars.exe") =>
        new(handle, new WindowInfo(title, process), new WindowRect(left, 0, 1000, 700), obscured);

    /// <summary>
    /// Builds a set that has only the PokerStars parser and records each event as one short line,
    /// so a test can assert the exact sequence across several Apply calls.
    /// </summary>
    private static (LiveTableSet Set, List<string> Log) Tracked()
    {
        var set = new LiveTableSet([new ParserStars()]);
        var log = new List<string>();
        set.TableAppeared += t => log.Add("appeared " + t.TableKey);
        set.TableGone += t => log.Add("gone " + t.TableKey);
        set.TableOpened += t => log.Add($"opened {t.Handle}");
        set.TableMoved += t => log.Add($"moved {t.Handle} {t.Bounds.Left}");
        set.TableClosed += t => log.Add($"closed {t.Handle}");
        set.TableObscured += t => log.Add($"obscured {t.Handle}");
        set.TableRevealed += t => log.Add($"revealed {t.Handle}");
        return (set, log);
    }

    [Fact]
    public void A_table_appears_moves_and_closes_per_window_and_per_table()
    {
        var (set, log) = Tracked();
        // Window 9 has no table title, and window 8 has the right title under another process, so
        // neither shows up in the log; window 1 both announces the table and opens.
        set.Apply([Win(1, Title), Win(9, "Notepad - notes.txt", process: "notepad.exe"), Win(8, Title, process: "notepad.exe")]);
        // Window 1 reports its new left of 40. Window 2 shows the same table, so it only opens and
        // goes obscured, with no second appeared line.
        set.Apply([Win(1, Title, left: 40), Win(2, Title, obscured: true)]);
        // Window 1 is absent, so it closes; window 2 is no longer obscured, so it is revealed.
        set.Apply([Win(2, Title)]);
        set.Apply([]);

        Assert.Equal(
            ["appeared Aldebaran", "opened 1", "moved 1 40", "opened 2", "obscured 2", "closed 1", "revealed 2", "closed 2", "gone Aldebaran"],
            log);
        Assert.Empty(set.Tables);
    }

    [Fact]
    public void A_window_showing_another_table_closes_the_old_one()
    {
        var (set, log) = Tracked();
        set.Apply([Win(1, Title)]);
        // The same handle now shows another title: the old window closes and its table is gone
        // before the new table appears and handle 1 opens again.
        set.Apply([Win(1, "Betelgeuse - €0.05/€0.10")]);

        Assert.Equal(["appeared Aldebaran", "opened 1", "closed 1", "gone Aldebaran", "appeared Betelgeuse", "opened 1"], log);
        Assert.Equal("Betelgeuse", Assert.Single(set.Tables).Table.TableKey);
    }

    [Fact]
    public void Seat_boxes_carry_stats_tones_and_a_calibrated_anchor_and_stay_inside_the_window()
    {
        var (set, _) = Tracked();
        var seating = new LiveSeatingService(set, [new ParserStars()]);
        var renderer = new Renderer();
        // Six seats numbered 1 to 6, with hero at seat 1 and villainN at seat N; seat N lands at
        // anchor index N−1.
        var hand = Hand() with { Seats = [.. Enumerable.Range(1, 6).Select(n => Seat(n, n == 1 ? "hero" : "villain" + n))] };
        // Only villain2 gets counters: VPIP 20 of 40 gives 50, and PFR 1 of 8 gives 12.5, shown as
        // 13.
        var counters = new FormatCounters(hand.Format!, new Dictionary<string, MetricCounter>
        {
            ["VPIP"] = new(20, 40),
            ["PFR"] = new(1, 8),
        });
        // The calibration lookup returns a single anchor, at index 0, which places hero's seat;
        // the label map renames PFR to pfr in the box text.
        using var overlay = new OverlayManager(set, renderer, (_, nick, _) => nick == "villain2" ? counters : null, ["VPIP", "PFR"], 30,
            () => HudTexts.ForTests, new StatsRebuildStatus(), (_, _) => [new SeatAnchor(0.5, 0.1)],
            new Dictionary<string, string> { ["PFR"] = "pfr" });
        seating.SeatingChanged += overlay.UpdateSeating;

        // The hand arrives before any window shows its table, and the overlay still uses it once
        // window 7 appears.
        seating.OnHand(hand);
        set.Apply([Win(7, Title)]);

        var hero = renderer.Last.Seats.Single(s => s.AnchorIndex == 0);
        // The expected box is a 220×56 box centred on the anchor: 0.5×1000−110 = 390 and
        // 0.1×700−28 = 42.
        Assert.Equal(new OverlayBox(OverlayBoxKind.Seat, 390, 42, 220, 56), hero.Box);
        // Hero has no counters, so each stat shows a dash, the count is 0 hands and the low-sample
        // note follows; NL20 matches the 0.20 big blind.
        Assert.Equal("NL20 VPIP - pfr - 0 mani campione basso", hero.Text);
        var villain = renderer.Last.Seats.Single(s => s.AnchorIndex == 1);
        Assert.Equal("VPIP 50 pfr 13 40 mani", villain.Text);
        Assert.Equal(StatTone.Green, villain.Runs![0].Tone);
        Assert.True(villain.Runs[1].Dim);
        // Every seat box must lie within the 1000×700 window; the box's text serves as the failure
        // message.
        Assert.All(renderer.Last.Seats, b => Assert.True(b.Box is { Left: >= 0, Top: >= 0, Right: <= 1000, Bottom: <= 700 }, b.Box.ToString()));
    }

    [Fact]
    public void The_overlay_follows_the_window_and_the_latest_hand_of_its_table()
    {
        var (set, _) = Tracked();
        var seating = new LiveSeatingService(set, [new ParserStars()]);
        var renderer = new Renderer();
        using var overlay = new OverlayManager(set, renderer, (_, _, _) => null, ["VPIP"], 30, () => HudTexts.ForTests, new StatsRebuildStatus());
        seating.SeatingChanged += overlay.UpdateSeating;

        seating.OnHand(Hand());
        set.Apply([Win(7, Title)]);
        Assert.Equal(["create 7 seats 2"], renderer.Log);
        // Hand() lists villain at seat 6 before hero at seat 1, hence anchors 5 and then 0.
        Assert.Equal([5, 0], renderer.Last.Seats.Select(s => s.AnchorIndex));

        // One snapshot both moves and obscures the window: the renderer gets an update and then a
        // hide, and Hidden lists the handle.
        set.Apply([Win(7, Title, left: 100, obscured: true)]);
        Assert.Equal([7], overlay.Hidden);
        // A new hand at the same table replaces the seating, so the next update carries one seat.
        seating.OnHand(Hand() with { Seats = [Seat(1, "hero")] });
        // Closing the window destroys its overlay and clears it from Hidden, while Last still
        // holds the moved bounds.
        set.Apply([]);
        Assert.Equal(["create 7 seats 2", "update 7 seats 2", "visible 7 False", "update 7 seats 1", "destroy 7"], renderer.Log);
        Assert.Empty(overlay.Hidden);
        Assert.Equal(100, renderer.Last.Bounds.Left);
    }

    private static Seat Seat(int number, string name) =>
        new() { Number = number, Name = name, Position = TablePosition.BTN, Stack = 20m, CardsDealt = [] };

    private static HandModel Hand() => new()
    {
        HandId = "1", PlatformCode = "pokerstars.it", Date = DateTime.Now, TableName = "Aldebaran",
        GameType = GameType.Cash, Game = PokerGame.Nlhe, Currency = Currency.Eur, Bb = 0.2m, MaxPlayers = 6,
        Hero = "hero", Seats = [Seat(6, "villain"), Seat(1, "hero")],
        Actions = new StreetActions([], [], [], []), Board = new Board(null, null, null), Showdown = null, Derived = new Derived(),
    };

    /// <summary>
    /// Records each call as one line and keeps the last view passed to Create or Update.
    /// OwnershipRefused discards its subscribers, so it never fires here.
    /// </summary>
    private sealed class Renderer : IOverlayRenderer
    {
        public List<string> Log { get; } = [];
        public OverlayView Last { get; private set; } = null!;
        public event Action<nint>? OwnershipRefused { add { } remove { } }
        public void Create(OverlayView view) { Last = view; Log.Add($"create {view.Handle} seats {view.Seats.Count}"); }
        public void Update(OverlayView view) { Last = view; Log.Add($"update {view.Handle} seats {view.Seats.Count}"); }
        public void Destroy(nint handle) => Log.Add($"destroy {handle}");
        public void SetVisible(nint handle, bool visible) => Log.Add($"visible {handle} {visible}");
        public void Dispose() { }
    }
}
