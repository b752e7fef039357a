/*
 * Stores seat anchor layouts in the app config as JSON strings. Each layout is keyed by platform
 * code and seat count, so Set writes a list that Get later reads back for the same pair.
 */
using MelraNo.Core.Overlay;
using System.Text.Json;

namespace MelraNo.Data;

public sealed class SeatCalibrationStore
{
    readonly AppConfig _config;
    public SeatCalibrationStore(AppConfig config) => _config = config;

    static string KeyOf(string platformCode, int seatCount) =>
        $"seat_layout:{platformCode}:{seatCount}";

    /// <summary>
    /// Blank text, unparsable JSON and an empty list all come back as null, so callers treat them
    /// the same as a missing layout.
    /// </summary>
    public IReadOnlyList<SeatAnchor>? Get(string platformCode, int seatCount)
    {
        var json = _config.Get(KeyOf(platformCode, seatCount));
        if (string.IsNullOrWhiteSpace(json)) return null;

        try
        {
            var anchors = JsonSerializer.Deserialize<List<SeatAnchor>>(json);
            return anchors is { Count: > 0 } ? anchors : null;
        }
        catch (JsonException)
        {
            return null;
        }
    }

    public void Set(string platformCode, int seatCount, IReadOnlyList<SeatAnchor> anchors) =>
        _config.Set(KeyOf(platformCode, seatCount), JsonSerializer.Serialize(anchors));
}
