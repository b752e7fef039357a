using MelraNo.Core.Players;

namespace MelraNo.Data;

/// <summary>
/// An opponent with ALL their per-format counters (<see cref="FormatCounters"/>) —
/// the Statistics screen presents them and the user picks which format counts.
/// </summary>
public sealed record OpponentFormatsRow(
    string Id,
    string PlatformCode,
    string Nickname,
    string Note,
    IReadOnlyList<FormatCounters> Formats)
{
    /// <summary>The primary format, as picked by <see cref="FormatChoice.Primary"/>.</summary>
    public FormatCounters Primary => FormatChoice.Primary(Formats);
}
