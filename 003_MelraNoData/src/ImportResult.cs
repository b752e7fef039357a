using MelraNo.Core.Parsing;

namespace MelraNo.Data;

/// <summary>
/// The outcome of an import run over one or more files or folders.
/// </summary>
/// <param name="HandsInserted">New hands written to the database.</param>
/// <param name="HandsSkipped">Hands already stored.</param>
/// <param name="BlocksExcluded">Blocks recognised but deliberately not imported.</param>
/// <param name="BlocksInvalid">Blocks the parser saw but could not use.</param>
/// <param name="Error">Set when an input failed outright; <see langword="null"/> on a clean run.</param>
/// <param name="HandsCapped">Hands set aside as capped.</param>
/// <param name="BlocksUnrecognized">
/// Blocks whose format the parser did not recognise. Counted in <see cref="BlocksUnreadable"/>,
/// unlike <see cref="BlocksUnsupportedVariant"/>.
/// </param>
/// <param name="FailingPlatform">
/// The platform to name when parsing failed; <see langword="null"/> on a clean import.
/// </param>
/// <param name="BlocksUnsupportedVariant">
/// Blocks whose game type parsed cleanly but is not evaluated — "recognised but not handled",
/// distinct from <see cref="BlocksUnrecognized"/>.
/// </param>
/// <param name="UnsupportedVariantPlatform">
/// The platform to name for unsupported-variant blocks; <see cref="HasUnsupportedVariant"/>
/// is set whenever it is non-<see langword="null"/>.
/// </param>
/// <param name="UnclaimedPlatform">
/// Which platform an unclaimed file belongs to (only meaningful when
/// <see cref="FileUnclaimed"/> is set).
/// </param>
/// <param name="HandsOtherPlayer">
/// Hands set aside as another player's record. Counted in <see cref="HandsRead"/>.
/// </param>
/// <param name="OtherPlayerSample">A sample identifier of that other player.</param>
/// <param name="HandsAwaitingNickname">
/// Hands held until a nickname is confirmed. Counted in <see cref="HandsRead"/>.
/// </param>
/// <param name="AwaitingNicknamePlatform">
/// Which platform <see cref="HandsAwaitingNickname"/>'s held hands belong to.
/// </param>
public sealed record ImportResult(
    int HandsInserted,
    int HandsSkipped,
    int BlocksExcluded,
    int BlocksInvalid,
    string? Error = null,
    int HandsCapped = 0,
    int BlocksUnrecognized = 0,
    string? FailingPlatform = null,
    int BlocksUnsupportedVariant = 0,
    string? UnsupportedVariantPlatform = null,
    int BlocksAnonymous = 0,
    UnclaimedFileKind FileUnclaimed = UnclaimedFileKind.None,
    string? UnclaimedPlatform = null,
    int HandsOtherPlayer = 0,
    string? OtherPlayerSample = null,
    int HandsAwaitingNickname = 0,
    string? AwaitingNicknamePlatform = null)
{
    /// <summary>
    /// Hands in the scanned data — imported, already stored, set aside for another
    /// player, or held awaiting a nickname.
    /// </summary>
    public int HandsRead =>
        HandsInserted + HandsSkipped + HandsOtherPlayer + HandsAwaitingNickname;

    /// <summary>
    /// Blocks that could not be used: those that failed outright (<see cref="BlocksInvalid"/>)
    /// and those whose format was not recognised (<see cref="BlocksUnrecognized"/>).
    /// <see cref="BlocksUnsupportedVariant"/> is <i>not</i> rolled in here.
    /// </summary>
    public int BlocksUnreadable => BlocksInvalid + BlocksUnrecognized;

    /// <summary>
    /// Whether a platform was named for unsupported-variant blocks.
    /// </summary>
    public bool HasUnsupportedVariant => UnsupportedVariantPlatform is not null;

    /// <summary>
    /// Whether a scanned file was a hand history that no parser claimed — see
    /// <see cref="UnclaimedFileKind"/>.
    /// </summary>
    public bool HasUnclaimedHandHistory => FileUnclaimed == UnclaimedFileKind.UnclaimedHandHistory;

    /// <summary>The parser-health verdict for this import's hands read and unreadable blocks —
    /// see <see cref="ParserHealthVerdict"/>.</summary>
    public ParserHealthVerdict Health => ParserHealth.Evaluate(HandsRead, BlocksUnreadable);
}
