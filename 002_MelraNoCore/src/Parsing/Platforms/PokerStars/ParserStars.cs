/*
 * Adapts the PokerStars/Sisal hand-history format to the parser interface by forwarding most
 * operations to HandStarsBuilder or HandStarsWindowMatch. The constructor fixes the time zone
 * handed to every model build, the folder hints for finding history files, and the .txt extension.
 * The empty-own-file and anonymous-block checks always answer false.
 */
using MelraNo.Core.Hands;

namespace MelraNo.Core.Parsing.Platforms.PokerStars;

/// <summary>Hand-history parser for PokerStars and Sisal.</summary>
public sealed class ParserStars : IHandHistoryParser
{
    /// <summary>
    /// Passed to HandStarsBuilder.Build each time a hand model is built.
    /// </summary>
    private readonly TimeZoneInfo _localZone;

    public ParserStars(TimeZoneInfo localZone)
    {
        _localZone = localZone;
        HhLocationHints =
        [
            new HhLocationHint(HhRoot.LocalApplicationData, @"PokerStars*\HandHistory", 2),
            new HhLocationHint(HhRoot.LocalApplicationData, @"Sisal.IT\HandHistory", 2),
        ];
        HhFileExtensions = [".txt"];
    }

    public ParserStars() : this(TimeZoneInfo.Local) { }

    public string Code => "pokerstars.it";
    public string Label => "PokerStars / Sisal";

    public bool Enabled => true;

    public IReadOnlyList<HhLocationHint> HhLocationHints { get; }

    public IReadOnlyList<string> HhFileExtensions { get; }

    public string? HandIdInFragment(string text) => HandStarsBuilder.HandIdInFragment(text);

    public HandModel BuildModel(string rawBlock) => HandStarsBuilder.Build(rawBlock, _localZone);

    public IReadOnlyList<string> SplitHands(string fileText) => HandStarsBuilder.SplitHands(fileText);

    public bool IsExcludedBlock(string block) => HandStarsBuilder.IsExcludedBlock(block);

    public bool RecognizesText(string text) => HandStarsBuilder.RecognizesText(text);

    public bool ContainsBrandMarker(string text) => HandStarsBuilder.ContainsBrandMarker(text);

    public bool IsHhFileName(string fileName) => HandStarsBuilder.IsHhFileName(fileName);

    public bool IsEmptyOwnFile(string text) => false;

    public bool IsAnonymousBlock(string block) => false;

    public bool IsUnsupportedVariantBlock(string block) => HandStarsBuilder.IsUnsupportedVariantBlock(block);

    public TableRef? MatchTableWindow(WindowInfo window) => HandStarsWindowMatch.Match(window);

    /// <summary>
    /// Turns a 1-based seat number into a 0-based slot clamped to the table size. For example, seat
    /// 3 of 6 gives 2, seat 9 of 6 gives 5, and any seat gives 0 when maxPlayers is zero or
    /// negative.
    /// </summary>
    public int SeatSlot(int seatNumber, int maxPlayers)
        => Math.Clamp(seatNumber - 1, 0, maxPlayers > 0 ? maxPlayers - 1 : 0);
}
