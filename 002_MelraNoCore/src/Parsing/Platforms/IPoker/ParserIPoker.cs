/*
 * Exposes the iPoker hand-history parser under the platform code that HandIPokerWindowMatch stamps
 * on table references, which the overlay later uses for calibration lookups. The splitting,
 * parsing and file-detection members forward to HandIPokerBuilder. Window titles go to
 * HandIPokerWindowMatch and seat numbers to HandIPokerSeats.
 */
namespace MelraNo.Core.Parsing.Platforms.IPoker;

/// <summary>
/// Parser Lottomatica (.NET Web Tables Ipoker). Aderisce al contratto <see cref="IHandHistoryParser"/>.
/// </summary>
public sealed class ParserIPoker : IHandHistoryParser
{
    /// <summary>Piattaforma Lottomatica (iPoker, .NET Web Tables).</summary>
    public const string PlatformCode = "ipoker.it";

    public string Code => PlatformCode;
    public string Label => "Lottomatica";
    public bool Enabled => true;

    /// <summary>
    /// Hand-history search starts under the local application-data root, in the platform's data
    /// subfolder.
    /// </summary>
    public System.Collections.Generic.IReadOnlyList<HhLocationHint> HhLocationHints { get; } =
        [
            new HhLocationHint(HhRoot.LocalApplicationData, "Lottomatica.it\\data", 4)
        ];

    public System.Collections.Generic.IReadOnlyList<string> HhFileExtensions { get; } =
        [".xml"];

    public string HandIdInFragment(string text) => HandIPokerBuilder.HandIdInFragment(text);

    public Hands.HandModel BuildModel(string rawBlock) => HandIPokerBuilder.Build(rawBlock);

    public System.Collections.Generic.IReadOnlyList<string> SplitHands(string fileText) =>
        HandIPokerBuilder.SplitHands(fileText);

    public bool IsExcludedBlock(string block) => HandIPokerBuilder.IsExcludedBlock(block);

    public bool RecognizesText(string text) => HandIPokerBuilder.RecognizesText(text);

    public bool ContainsBrandMarker(string text) => HandIPokerBuilder.ContainsBrandMarker(text);

    public bool IsHhFileName(string fileName) => HandIPokerBuilder.IsHhFileName(fileName);

    public bool IsEmptyOwnFile(string text) => HandIPokerBuilder.IsEmptyOwnFile(text);

    /// <summary>
    /// Never reports a block as anonymous, whatever its content.
    /// </summary>
    public bool IsAnonymousBlock(string block) => false;

    public bool IsUnsupportedVariantBlock(string block) => HandIPokerBuilder.IsUnsupportedVariantBlock(block);

    /// <summary>
    /// Returns null unless the title holds a table name, a game id of six or more digits and a
    /// stakes section; a matching window is keyed by name plus game id.
    /// </summary>
    public TableRef? MatchTableWindow(WindowInfo window) => HandIPokerWindowMatch.Match(window);

    public int SeatSlot(int seatNumber, int maxPlayers) => HandIPokerSeats.SlotOf(seatNumber, maxPlayers);
}
