/*
 * Parses the sample histories with a registry holding the PokerStars parser, which reads times as
 * UTC, and the iPoker parser. It checks the hand models, the derived hero results and hand types,
 * the metric counters, and how unsupported, foreign and unclaimed files are detected. Parse finds
 * the parser from the text, splits the text into hand blocks and builds one model per block. Board
 * joins the flop, turn and river.
 */
using MelraNo.Core.Hands;
using MelraNo.Core.Metrics;
using MelraNo.Core.Parsing;
using MelraNo.Core.Parsing.Platforms.IPoker;
using MelraNo.Core.Parsing.Platforms.PokerStars;

namespace MelraNo.Tests.Parsing;

public class ParserTests
{
    /// <summary>
    /// UTC keeps the parsed hand time independent of the machine's time zone.
    /// </summary>
    private static readonly HandParserRegistry Registry = new([new ParserStars(TimeZoneInfo.Utc), new ParserIPoker()]);

    private static string Sample(string name) => File.ReadAllText(Path.Combine(AppContext.BaseDirectory, "Parsing", "Samples", name));

    private static IReadOnlyList<HandModel> Parse(string name)
    {
        var text = Sample(name);
        // The `!` assumes the sample is recognised. An unknown text would make the next line
        // throw.
        var parser = Registry.RecognizeText(text)!;
        return [.. parser.SplitHands(text).Select(parser.BuildModel)];
    }

    /// <summary>
    /// Flop! assumes the hand reached the flop, so this is used only on hands with a full board.
    /// </summary>
    private static string Board(HandModel h) => string.Join(' ', [.. h.Board.Flop!, h.Board.Turn, h.Board.River]);

    /// <summary>
    /// Single throws if the name is missing or appears twice.
    /// </summary>
    private static TablePosition PositionOf(HandModel h, string name) => h.Seats.Single(s => s.Name == name).Position;

    [Fact]
    public void Stars_file_parses_into_hands()
    {
        var hands = Parse("HH20240501 Alpha II.txt");
        Assert.Equal(["250000000001", "250000000002"], hands.Select(h => h.HandId));

        var h = hands[0];
        Assert.Equal(("pokerstars.it", "Alpha II", "Hero", "cash.nlhe.6", Currency.Eur, 0.02m), (h.PlatformCode, h.TableName, h.Hero, h.Format?.Label, h.Currency, h.Bb));
        Assert.Equal(new DateTime(2024, 5, 1, 19, 0, 0), h.Date);
        Assert.Equal(["Villain1", "Hero", "Villain3", "Villain2"], h.Seats.Select(s => s.Name));
        Assert.Equal([TablePosition.BB, TablePosition.CO, TablePosition.BTN, TablePosition.SB], h.Seats.Select(s => s.Position));
        Assert.Equal(1250.50m, h.Seats[2].Stack);
        Assert.Equal(["Ah", "Kd"], h.Seats[1].CardsDealt);
        // Amounts are chips added by each action: Villain1 posted 0.02 and calls 0.04 more to
        // match the 0.06 raise.
        Assert.Equal(
            [new("Villain2", ActionType.Post, 0.01m), new("Villain1", ActionType.Post, 0.02m), new("Hero", ActionType.Raise, 0.06m),
             new("Villain3", ActionType.Fold, null), new("Villain2", ActionType.Fold, null), new HandAction("Villain1", ActionType.Call, 0.04m)],
            h.Actions.Preflop);
        Assert.Equal(new HandAction("Hero", ActionType.Raise, 0.30m), h.Actions.River[1]);
        Assert.Equal("2c 7d Ks 3h 9s", Board(h));
        Assert.Equal(["Ah", "Kd"], h.Showdown!.Cards["Hero"]);
        Assert.Equal(["Villain1"], h.Showdown.Mucked);
        Assert.Equal(["Qs", "Qc"], h.Showdown.MuckedCards["Villain1"]);
        Assert.Equal([new Winner("Hero", 0.87m)], h.Showdown.Winners);
        // Net result in cents: the 0.87 won less the 0.44 the hero put in gives 43.
        Assert.Equal(43, HeroResult.Cents(h));
        Assert.True(HandDerivations.WentToShowdown(h, "Hero"));
        // The classifier also takes the net result in cents.
        Assert.Equal(HeroHandType.Value, HeroHandTypeClassifier.Classify(h, 43));

        // The 3-bet from the big blind adds 0.18 to the posted 0.02; the 0.14 nobody called comes back.
        var h2 = hands[1];
        Assert.Equal(new HandAction("Hero", ActionType.Raise, 0.18m), h2.Actions.Preflop[5]);
        Assert.Equal(7, HeroResult.Cents(h2));
        // Normalize turns the two dealt eights into the combo "88".
        Assert.Equal("88", HandCombo.Normalize(string.Join(' ', h2.Seats[1].CardsDealt)));
    }

    [Fact]
    public void IPoker_file_parses_into_hands()
    {
        var hands = Parse("ipoker_session.xml");
        Assert.Equal(["8000000001", "8000000002"], hands.Select(h => h.HandId));

        var h = hands[0];
        Assert.Equal(("ipoker.it", "Ween II 1260147795", "Hero", "cash.nlhe.6", Currency.Eur, 0.02m), (h.PlatformCode, h.TableName, h.Hero, h.Format?.Label, h.Currency, h.Bb));
        Assert.Equal(new DateTime(2024, 5, 1, 21, 0, 5), h.Date);
        Assert.Equal([TablePosition.SB, TablePosition.BB, TablePosition.CO, TablePosition.BTN], h.Seats.Select(s => s.Position));
        Assert.Equal(1250m, h.Seats[2].Stack);
        Assert.Equal(["Qs", "Qh"], h.Seats[1].CardsDealt);
        Assert.Equal([new("Anna", ActionType.Post, 0.01m), new HandAction("Hero", ActionType.Post, 0.02m)], h.Actions.Preflop.Take(2));
        Assert.Equal(new HandAction("Bruno", ActionType.Raise, 0.06m), h.Actions.Preflop[2]);
        Assert.Equal(new HandAction("Bruno", ActionType.Bet, 0.08m), h.Actions.Flop[1]);
        Assert.Equal("2d 7c Th 3s Kc", Board(h));
        Assert.Equal(["9c", "9d"], h.Showdown!.Cards["Bruno"]);
        Assert.Equal([new Winner("Hero", 0.28m)], h.Showdown.Winners);
        // 14 cents is the 0.28 won less the 0.14 the hero put in.
        Assert.Equal(14, HeroResult.Cents(h));
        Assert.Equal(HeroHandType.CallDown, HeroHandTypeClassifier.Classify(h, 14));

        var h2 = hands[1];
        Assert.Equal(TablePosition.SB, PositionOf(h2, "Hero"));
        // A loss of 1 cent for a hero who folds preflop from the small blind.
        Assert.Equal(-1, HeroResult.Cents(h2));
        Assert.Equal(HeroHandType.FoldPre, HeroHandTypeClassifier.Classify(h2, -1));
    }

    [Fact]
    public void Metrics_are_counted_from_a_parsed_hand()
    {
        var hands = Parse("HH20240501 Alpha II.txt");
        var metrics = new MetricRegistry();

        var hero = metrics.CalcAll(hands[0], "Hero");
        // The keys come in this fixed order, and the values below are matched to them by position.
        Assert.Equal(["VPIP", "PFR", "PREFLOP_GAP", "THREE_BET", "FOLD_TO_THREE_BET", "CBET_FLOP", "FOLD_TO_CBET_FLOP", "WTSD"], hero.Keys);
        Assert.Equal([new(1, 1), new(1, 1), new(0, 1), new(0, 0), new(0, 0), new(1, 1), new(0, 0), new MetricCounter(1, 1)], hero.Values);

        var caller = metrics.CalcAll(hands[0], "Villain1");
        // Villain1 counts one hit of one chance on PREFLOP_GAP, but no 3-bet in its one chance.
        Assert.Equal(new MetricCounter(1, 1), caller["PREFLOP_GAP"]);
        Assert.Equal(new MetricCounter(0, 1), caller["THREE_BET"]);
        Assert.Equal(new MetricCounter(0, 1), caller["FOLD_TO_CBET_FLOP"]);
        Assert.Equal(new MetricCounter(0, 1), metrics.CalcAll(hands[0], "Villain3")["VPIP"]);

        // In the second hand the hero 3-bets, Villain3 folds to it, and the hero does not reach
        // showdown.
        Assert.Equal(new MetricCounter(1, 1), metrics.CalcAll(hands[1], "Hero")["THREE_BET"]);
        Assert.Equal(new MetricCounter(1, 1), metrics.CalcAll(hands[1], "Villain3")["FOLD_TO_THREE_BET"]);
        Assert.Equal(new MetricCounter(0, 0), metrics.CalcAll(hands[1], "Hero")["WTSD"]);
    }

    [Fact]
    public void Unsupported_variant_is_recognised_and_excluded()
    {
        var text = Sample("HH20240501 Beta.txt");
        var parser = Registry.RecognizeText(text)!;
        // The Beta sample holds a single block, which the parser excludes as an unsupported
        // variant. The detector reports the file as Invalid.
        var block = Assert.Single(parser.SplitHands(text));
        Assert.True(parser.IsExcludedBlock(block));
        Assert.True(parser.IsUnsupportedVariantBlock(block));
        Assert.Equal(HandDetectionStatus.Invalid, HandDetector.Detect(Registry, text).Status);
    }

    [Fact]
    public void Foreign_brand_empty_own_file_and_unclaimed_history_are_told_apart()
    {
        const string summary = "PokerStars Tournament #3500000000, No Limit Hold'em\nBuy-In: €4.50/€0.50 EUR\n";
        // A tournament summary is not recognised as a hand history, yet its brand is still
        // detected.
        Assert.Null(Registry.RecognizeText(summary));
        Assert.Equal("pokerstars.it", Registry.DetectForeignBrand(summary)?.Code);

        const string empty = "<session sessioncode=\"1260147795\"><general><nickname>Hero</nickname></general></session>";
        // An iPoker session with no hands is neither recognised nor branded, and it is classified
        // as None.
        Assert.Null(Registry.RecognizeText(empty));
        Assert.Null(Registry.DetectForeignBrand(empty));
        Assert.Equal((UnclaimedFileKind.None, null), UnclaimedFile.Classify(Registry, empty, "x.xml", "ipoker.it"));

        // The unparseable text "Hand 1", in a file named like the samples and with no platform
        // given, is classified as an unclaimed pokerstars.it hand history. Plain notes under
        // pokerstars.it are Foreign with no code.
        Assert.Equal((UnclaimedFileKind.UnclaimedHandHistory, "pokerstars.it"), UnclaimedFile.Classify(Registry, "Hand 1", "HH20240501 Gamma.txt", null));
        Assert.Equal((UnclaimedFileKind.Foreign, null), UnclaimedFile.Classify(Registry, "notes", "notes.txt", "pokerstars.it"));
    }

    [Fact]
    public void Detector_counts_hands_and_locator_finds_one_by_id()
    {
        var text = Sample("HH20240501 Alpha II.txt");
        Assert.Equal((HandDetectionStatus.Multiple, 2), (HandDetector.Detect(Registry, text).Status, HandDetector.Detect(Registry, text).Count));
        // Get picks the parser by platform code, and Locate builds the model of the block with
        // that hand id.
        var located = HandLocator.Locate(Registry.Get("pokerstars.it")!, text, "250000000002");
        Assert.Equal("250000000002", located?.Model.HandId);
        // HandIdInFragment reads the id from a single header line.
        Assert.Equal("250000000002", Registry.HandIdInFragment("PokerStars Hand #250000000002:"));
    }
}
