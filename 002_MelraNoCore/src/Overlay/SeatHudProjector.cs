using MelraNo.Core.Players;
using MelraNo.Core.Tracking;

namespace MelraNo.Core.Overlay;

/// <summary>Dispone i box dei posti sopra la finestra del tavolo e ne compone i testi delle statistiche.</summary>
public static class SeatHudProjector
{
    // Box size as a share of the window; the default ring is an ellipse at these radii, with each radius plus half
    // a box under 0.5 so every box stays inside the window.
    private const double BoxWidth = 0.22, BoxHeight = 0.08, RadiusX = 0.38, RadiusY = 0.36;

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
        bool rebuilding)
    {
        var ring = seating.RingSize;
        if (ring <= 0) return [];
        var w = (int)Math.Round(bounds.Width * BoxWidth);
        var h = (int)Math.Round(bounds.Height * BoxHeight);
        var boxes = new List<SeatBox>();
        foreach (var seat in seating.Seats)
        {
            var index = ((seat.Slot + rotation.Steps) % ring + ring) % ring;
            // A calibrated anchor wins over the default ring position of the same index.
            var a = anchors is not null && index < anchors.Count ? anchors[index] : DefaultAnchor(index, ring);
            var cx = (int)Math.Round(a.X * bounds.Width);
            var cy = (int)Math.Round(a.Y * bounds.Height);
            var runs = Runs(seat, reads(seat.Name), statCodes, minSample, label, stake, texts, rebuilding);
            boxes.Add(new SeatBox(
                new OverlayBox(OverlayBoxKind.Seat, cx - w / 2, cy - h / 2, w, h),
                index,
                string.Concat(runs.Select(r => r.Text)),
                runs));
        }
        return boxes;
    }

    /// <summary>
    /// La posizione predefinita dell'ancora <paramref name="index"/> su un anello di
    /// <paramref name="ring"/> posti: in senso orario, il primo subito a destra del centro in alto.
    /// </summary>
    private static SeatAnchor DefaultAnchor(int index, int ring)
    {
        var angle = -Math.PI / 2 + 2 * Math.PI * (index + 0.5) / ring;
        return new SeatAnchor(0.5 + RadiusX * Math.Cos(angle), 0.5 + RadiusY * Math.Sin(angle));
    }

    /// <summary>
    /// Le ancore dopo un trascinamento in calibrazione: quelle salvate (o l'anello predefinito) con
    /// l'ancora trascinata spostata nel punto lasciato, in frazioni della finestra.
    /// </summary>
    public static IReadOnlyList<SeatAnchor> Calibrate(IReadOnlyList<SeatAnchor>? anchors, SeatDragCommand drag)
    {
        var list = Enumerable.Range(0, drag.RingSize)
            .Select(i => anchors is not null && i < anchors.Count ? anchors[i] : DefaultAnchor(i, drag.RingSize))
            .ToList();
        list[drag.AnchorIndex] = new SeatAnchor((double)drag.XPx / drag.Bounds.Width, (double)drag.YPx / drag.Bounds.Height);
        return list;
    }

    private static List<SeatTextRun> Runs(
        SeatedPlayer seat, FormatCounters? fc, IReadOnlyList<string> statCodes, int minSample,
        Func<string, string> label, string? stake, HudTexts texts, bool rebuilding)
    {
        var runs = new List<SeatTextRun>();
        void Add(string text, StatTone tone, bool dim) =>
            runs.Add(new SeatTextRun(runs.Count == 0 ? text : " " + text, tone, dim));

        if (seat.IsHero && stake is not null) Add(stake, StatTone.None, false);
        var counters = fc?.Counters;
        foreach (var code in statCodes)
        {
            if (counters is null || !counters.TryGetValue(code, out var c) || c.Opp <= 0)
            {
                Add($"{label(code)} -", StatTone.None, true);
                continue;
            }
            var pct = (int)Math.Round((double)c.Num / c.Opp * 100, MidpointRounding.AwayFromZero);
            Add($"{label(code)} {pct}", MetricTone.For(fc!.Profile, code, pct), c.Opp < minSample);
        }
        // Hands are the VPIP opportunities: every hand the player was dealt in.
        var hands = counters is not null && counters.TryGetValue("VPIP", out var v) ? v.Opp : 0;
        Add($"{hands} {texts.Hands}", StatTone.None, false);
        if (hands < minSample) Add(texts.LowSample, StatTone.None, true);
        if (rebuilding) Add(texts.Updating, StatTone.None, true);
        return runs;
    }
}
