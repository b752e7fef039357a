using MelraNo.Core.Players;
using MelraNo.Core.Tracking;

namespace MelraNo.Core.Overlay;

/// <summary>Dispone i box dei posti sopra la finestra del tavolo e ne compone i testi delle statistiche.</summary>
public static class SeatHudProjector
{
    public static IReadOnlyList<SeatBox> Project(
        WindowRect bounds,
        Seating seating,
        Func<string, FormatCounters?> reads,
        IReadOnlyList<string> statCodes,
        int minSample,
        SeatRotation rotation,
        IReadOnlyList<SeatAnchor>? anchors,
        Func<string, string> label,
        string? stake,
        HudTexts texts,
        bool rebuilding) => [];
}
