using System.Globalization;

namespace MelraNo.Data;

/// <summary>
/// One slice of a percentage pie chart, as a fraction of a full turn.
/// `StartAngle`/`EndAngle` are in radians; -π/2 is 12 o'clock and angles grow clockwise.
/// </summary>
public readonly record struct PieSlice(double Fraction, double StartAngle, double EndAngle);

/// <summary>
/// A plain rectangle with the origin at the top-left, the same coordinate
/// space as an SVG `viewBox`.
/// </summary>
public readonly record struct Rect(double X, double Y, double W, double H);

/// <summary>
/// Plain geometry for the stat charts drawn as inline SVG: a radar, line
/// charts and a pie.
/// </summary>
public static class ChartGeometry
{
    /// <summary>A point on the circle, <paramref name="fraction"/> (0..1) out from the center, on axis <paramref name="axisIndex"/>.</summary>
    public static Pt RadarPoint(int axisIndex, int axisCount, double cx, double cy, double radius, double fraction)
    {
        // Axis 0 points straight up (north); each further axis is a clockwise step.
        var angle = -Math.PI / 2 + 2 * Math.PI * axisIndex / axisCount;
        var r = radius * fraction;
        return new Pt(cx + r * Math.Cos(angle), cy + r * Math.Sin(angle));
    }

    /// <summary>The polygon a radar's per-axis fractions trace, one point per axis in order.</summary>
    public static IReadOnlyList<Pt> RadarPolygon(IReadOnlyList<double> fractions, double cx, double cy, double radius)
    {
        var points = new List<Pt>(fractions.Count);
        for (var index = 0; index < fractions.Count; index++)
        {
            // Every point takes the count of fractions as its axis count, so the polygon lines up
            // with a RadarRing of that same count.
            points.Add(RadarPoint(index, fractions.Count, cx, cy, radius, fractions[index]));
        }
        return points;
    }

    /// <summary>
    /// The radar's `viewBox`: the circle plus every axis label, each placed at
    /// `labelRing` on its axis. Label widths are estimated at 6.6px per
    /// character, and 4px of slack is kept around the whole box.
    /// </summary>
    public static Rect RadarViewBox(IReadOnlyList<(string Label, bool IsCenteredAnchor)> axes, double cx, double cy, double radius, double labelRing)
    {
        var minX = cx - radius;
        var maxX = cx + radius;
        // A label reaches half its height above its anchor; below, it reaches the
        // same half height when centered, otherwise a full line plus some slack.
        const double HalfHeight = 5.5;
        const double LineHeight = 12;
        const double BelowSlack = 4.5;
        // 4px of slack around whatever the labels themselves need, so no glyph
        // runs to the very rectangle edge on a tight fit.
        const double Slack = 4;
        var minY = cy - radius;
        var maxY = cy + radius;
        var axisCount = axes.Count;
        for (var index = 0; index < axisCount; index++)
        {
            var axis = axes[index];
            var point = RadarPoint(index, axisCount, cx, cy, radius, labelRing);
            // A null label counts as zero width but still adds its vertical extent.
            var width = (axis.Label?.Length ?? 0) * 6.6;
            // The label runs to the left of a point left of center, to the right
            // of a point right of center, and is centered on a point within 1px
            // of the center, where it overflows by half its width on each side.
            var labelLeft = point.X < cx - 1
                ? point.X - width
                : point.X > cx + 1
                    ? point.X
                    : point.X - width / 2;
            var labelRight = labelLeft + width;
            minX = Math.Min(minX, labelLeft);
            maxX = Math.Max(maxX, labelRight);
            minY = Math.Min(minY, point.Y - HalfHeight);
            // With label row y 20, a centered anchor reaches 25.5 and any other reaches 36.5.
            maxY = Math.Max(maxY, axis.IsCenteredAnchor ? point.Y + HalfHeight : point.Y + LineHeight + BelowSlack);
        }
        return new Rect(
            X: minX - Slack,
            Y: minY - Slack,
            W: (maxX - minX) + 2 * Slack,
            H: (maxY - minY) + 2 * Slack);
    }

    /// <summary>One concentric ring of a radar's grid, at `fraction` out from the center.</summary>
    public static IReadOnlyList<Pt> RadarRing(int axisCount, double cx, double cy, double radius, double fraction)
    {
        var points = new List<Pt>(axisCount);
        for (var index = 0; index < axisCount; index++)
        {
            points.Add(RadarPoint(index, axisCount, cx, cy, radius, fraction));
        }
        return points;
    }

    /// <summary>
    /// The points of a line chart over `values`, index 0 left. The vertical
    /// scale spans the values together with 0, inset by `pad`; a flat range is
    /// widened so a one-point or constant series still draws.
    /// </summary>
    public static IReadOnlyList<Pt> LinePoints(IReadOnlyList<long> values, double width, double height, double pad)
    {
        var points = new List<Pt>(values.Count);
        if (values.Count == 0)
        {
            return points;
        }

        // Range always takes in 0, so the scale spans the series and the zero line together; e.g.
        // values {3, 7} give min 0, max 7.
        var (min, max) = Range(values);
        // Never zero: Range widens a flat range by one, so an all-zero series gives span 1 and
        // draws on the bottom edge.
        var span = max - min;
        var innerWidth = width - 2 * pad;
        var innerHeight = height - 2 * pad;
        for (var index = 0; index < values.Count; index++)
        {
            // A single point sits at the horizontal middle; otherwise the first point is on the
            // left inset and the last on the right, with width 100 and pad 10 spreading three
            // points to x 10, 50, 90.
            var x = pad + (values.Count == 1 ? innerWidth / 2 : innerWidth * index / (values.Count - 1));
            // SVG y grows downward, so the largest value lands at pad and min lands at height -
            // pad; with min 0, max 7, height 100, pad 10, value 7 gives y 10.
            var y = pad + innerHeight * (1 - (values[index] - min) / span);
            points.Add(new Pt(x, y));
        }
        return points;
    }

    /// <summary>
    /// The y where 0 sits on the <em>same</em> scale <see cref="LinePoints"/> uses
    /// for `values` — so a zero baseline can be drawn beneath the area it closes.
    /// </summary>
    public static double ZeroY(IReadOnlyList<long> values, double height, double pad)
    {
        var (min, max) = Range(values);
        var span = max - min;
        // Keep this formula in step with LinePoints, or the baseline drifts off the drawn points;
        // an empty list gives range 0..1, so y is height - pad.
        return pad + (height - 2 * pad) * (1 - (0 - min) / span);
    }

    private static (double Min, double Max) Range(IReadOnlyList<long> values)
    {
        // Starting both bounds at 0 rather than the first value is what keeps 0 inside the scale
        // for an all-positive or all-negative series.
        long min = 0;
        long max = 0;
        foreach (var value in values)
        {
            if (value < min) min = value;
            if (value > max) max = value;
        }
        // A flat range (every value equal to 0) becomes 0..1, so callers never divide by a zero
        // span.
        var (low, high) = max == min ? (min, min + 1) : (min, max);
        return (low, high);
    }

    /// <summary>
    /// One <see cref="PieSlice"/> per positive value, proportional to the sum of
    /// the positives <strong>only</strong> — a zero or negative reading has no
    /// angular size. Empty when there are no positive values to draw at all (a
    /// pie with no slices rather than a full circle of nothing), starting at the
    /// top (12 o'clock) and going clockwise.
    /// </summary>
    public static IReadOnlyList<PieSlice> PieSlices(IReadOnlyList<long> values)
    {
        long sum = 0;
        foreach (var value in values)
        {
            // The long sum can overflow if the positive values together exceed long.MaxValue.
            if (value > 0) sum += value;
        }
        var slices = new List<PieSlice>();
        // No positive values means no slices, so callers never divide by a zero sum.
        if (sum <= 0)
        {
            return slices;
        }

        var start = -Math.PI / 2;
        foreach (var value in values)
        {
            if (value <= 0) continue;
            // Fractions of the positives add up to 1, so the last slice ends at about 3π/2, back
            // at 12 o'clock; e.g. {1, -5, 3} gives fractions 0.25 and 0.75.
            var fraction = (double)value / sum;
            var end = start + fraction * 2 * Math.PI;
            slices.Add(new PieSlice(fraction, start, end));
            // Each slice starts where the previous one ended, so slices tile the circle in input
            // order with no gaps.
            start = end;
        }
        return slices;
    }

    /// <summary>One point on the pie's circle, at <paramref name="angle"/> radians (-π/2 is 12 o'clock, growing clockwise).</summary>
    public static Pt PieEdge(double cx, double cy, double radius, double angle) =>
        new(cx + radius * Math.Cos(angle), cy + radius * Math.Sin(angle));

    /// <summary>The SVG path data filling one <see cref="PieSlice"/>.</summary>
    public static string PiePath(double cx, double cy, double radius, PieSlice slice)
    {
        var start = PieEdge(cx, cy, radius, slice.StartAngle);
        var end = PieEdge(cx, cy, radius, slice.EndAngle);
        // The large-arc flag is only set once a slice gets past half the circle.
        var largeArc = slice.EndAngle - slice.StartAngle > Math.PI ? 1 : 0;
        // Invariant culture keeps the decimal point a '.', which SVG path data requires in every
        // locale.
        var invariant = CultureInfo.InvariantCulture;
        // A slice spanning the whole circle has coinciding arc ends, so it is drawn as two half arcs.
        if (slice.Fraction >= 1)
        {
            var opposite = PieEdge(cx, cy, radius, slice.StartAngle + Math.PI);
            return $"M {start.X.ToString("0.##", invariant)} {start.Y.ToString("0.##", invariant)} " +
                   $"A {radius.ToString("0.##", invariant)} {radius.ToString("0.##", invariant)} 0 0 1 {opposite.X.ToString("0.##", invariant)} {opposite.Y.ToString("0.##", invariant)} " +
                   $"A {radius.ToString("0.##", invariant)} {radius.ToString("0.##", invariant)} 0 0 1 {start.X.ToString("0.##", invariant)} {start.Y.ToString("0.##", invariant)} Z";
        }
        return $"M {cx.ToString("0.##", invariant)} {cy.ToString("0.##", invariant)} " +
               $"L {start.X.ToString("0.##", invariant)} {start.Y.ToString("0.##", invariant)} " +
               $"A {radius.ToString("0.##", invariant)} {radius.ToString("0.##", invariant)} 0 {largeArc} 1 {end.X.ToString("0.##", invariant)} {end.Y.ToString("0.##", invariant)} Z";
    }
}
