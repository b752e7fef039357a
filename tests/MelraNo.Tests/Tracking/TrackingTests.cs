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
    private const string Title = "Aldebaran - €0.10/€0.20 EUR No Limit Hold'em";
    private static readonly TableRef Table = new("pokerstars.it", "Aldebaran");

    private static OpenWindow Win(nint handle, string title, int left = 0, bool obscured = false, string process = "PokerStars.exe") =>
        new(handle, new WindowInfo(title, process), new WindowRect(left, 0, 1000, 700), obscured);

    private static (LiveTableSet Set, List<string> Log) Tracked()
    {
        var set = new LiveTableSet([new StarsWindows()]);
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
        set.Apply([Win(1, Title), Win(9, "Notepad - notes.txt", process: "notepad.exe"), Win(8, Title, process: "notepad.exe")]);
        set.Apply([Win(1, Title, left: 40), Win(2, Title, obscured: true)]);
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
        set.Apply([Win(1, "Betelgeuse - €0.05/€0.10")]);

        Assert.Equal(["appeared Aldebaran", "opened 1", "closed 1", "gone Aldebaran", "appeared Betelgeuse", "opened 1"], log);
        Assert.Equal("Betelgeuse", Assert.Single(set.Tables).Table.TableKey);
    }

    [Fact]
    public void Seat_boxes_carry_stats_tones_and_a_calibrated_anchor()
    {
        var format = HandFormat.FromEvidence(PokerGame.Nlhe, GameType.Cash, 6, 2);
        var counters = new FormatCounters(format, new Dictionary<string, MetricCounter>
        {
            ["VPIP"] = new(20, 40),
            ["PFR"] = new(1, 8),
        });
        var seating = new Seating(6, [new SeatedPlayer(0, "villain", false), new SeatedPlayer(3, "hero", true)]);

        var boxes = SeatHudProjector.Project(
            new WindowRect(0, 0, 1000, 700), seating, nick => nick == "villain" ? counters : null,
            ["VPIP", "PFR"], 30, default, [new SeatAnchor(0.5, 0.1)], code => code.ToLowerInvariant(),
            "NL20", HudTexts.ForTests, rebuilding: false);

        var villain = boxes[0];
        Assert.Equal(new OverlayBox(OverlayBoxKind.Seat, 390, 42, 220, 56), villain.Box);
        Assert.Equal("vpip 50 pfr 13 40 mani", villain.Text);
        Assert.Equal(StatTone.Green, villain.Runs![0].Tone);
        Assert.True(villain.Runs[1].Dim);
        var hero = boxes[1];
        Assert.Equal(3, hero.AnchorIndex);
        Assert.Equal(new OverlayBox(OverlayBoxKind.Seat, 190, 540, 220, 56), hero.Box);
        Assert.Equal("NL20 vpip - pfr - 0 mani campione basso", hero.Text);
    }

    [Fact]
    public void A_drag_moves_only_its_anchor()
    {
        var drag = new SeatDragCommand(Table, 6, 2, 250, 350, new WindowRect(0, 0, 1000, 700));

        var anchors = SeatHudProjector.Calibrate(null, drag);

        Assert.Equal(6, anchors.Count);
        Assert.Equal(new SeatAnchor(0.25, 0.5), anchors[2]);
        Assert.Equal(SeatHudProjector.Calibrate(null, drag with { AnchorIndex = 0 })[1], anchors[1]);
    }

    [Fact]
    public void The_overlay_follows_the_window_and_the_latest_hand_of_its_table()
    {
        var (set, _) = Tracked();
        var seating = new LiveSeatingService(set, [new StarsWindows()]);
        var renderer = new Renderer();
        using var overlay = new OverlayManager(set, renderer, (_, _, _) => null, ["VPIP"], 30, () => HudTexts.ForTests, new StatsRebuildStatus());
        seating.SeatingChanged += overlay.UpdateSeating;

        seating.OnHand(Hand());
        set.Apply([Win(7, Title)]);
        Assert.Equal(["create 7 seats 2"], renderer.Log);
        Assert.Equal([5, 0], renderer.Last.Seats.Select(s => s.AnchorIndex));

        set.Apply([Win(7, Title, left: 100)]);
        seating.OnHand(Hand() with { Seats = [Seat(1, "hero")] });
        set.Apply([]);
        Assert.Equal(["create 7 seats 2", "update 7 seats 2", "update 7 seats 1", "destroy 7"], renderer.Log);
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

    /// <summary>Only the window matching and seat slots of the PokerStars parser, until it is in the build.</summary>
    private sealed class StarsWindows : IHandHistoryParser
    {
        public string Code => "pokerstars.it";
        public TableRef? MatchTableWindow(WindowInfo window) => HandStarsWindowMatch.Match(window);
        public int SeatSlot(int seatNumber, int maxPlayers) => Math.Clamp(seatNumber - 1, 0, maxPlayers - 1);
        public string Label => Code;
        public bool Enabled => true;
        public IReadOnlyList<HhLocationHint> HhLocationHints => [];
        public IReadOnlyList<string> HhFileExtensions => [];
        public string? HandIdInFragment(string text) => null;
        public HandModel BuildModel(string rawBlock) => throw new NotSupportedException();
        public IReadOnlyList<string> SplitHands(string fileText) => [];
        public bool IsExcludedBlock(string block) => false;
        public bool RecognizesText(string text) => false;
        public bool ContainsBrandMarker(string text) => false;
        public bool IsHhFileName(string fileName) => false;
        public bool IsEmptyOwnFile(string text) => false;
        public bool IsAnonymousBlock(string block) => false;
        public bool IsUnsupportedVariantBlock(string block) => false;
    }
}
