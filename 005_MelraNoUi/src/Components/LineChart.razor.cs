/*
 * Draws a cumulative-results series as an inline SVG with HTML axis labels, without a charting
 * library. BuildRenderTree turns Points into a list of cent values and widens their range to
 * include zero for the three y-axis labels. It hands those values to ChartGeometry for the
 * polyline coordinates and the zero line's height. Layers are emitted in paint order (zero line,
 * tick marks, area fill, glow strokes, main stroke), so later ones sit on top. The x-axis shows
 * either the caller's XTicks, placed with XAt, or the first and last day, and an empty series
 * renders a same-sized placeholder instead.
 */
using System.Collections.Generic;
using System.Linq;
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;
using MelraNo.Core.Hands;
using MelraNo.Data;

namespace MelraNo.Ui.Components;

/// <summary>
/// An inline SVG line chart of cumulative results. Not a charting dependency: a
/// polyline computed in <see cref="ChartGeometry"/>. One reference grid line (zero),
/// three y-axis labels (max, middle, min), and either the first and last day or the
/// caller's ticks on the x-axis. The plot uses one fixed viewBox.
/// </summary>
public class LineChart : ComponentBase
{
    /// <summary>
    /// Unique per instance, so the gradient id referenced by url(#...) in the area fill cannot
    /// clash with another chart's gradient on the same page, since SVG ids share the document's id
    /// namespace.
    /// </summary>
    private readonly string gid = "lc-" + System.Guid.NewGuid().ToString("N");

    [Parameter, EditorRequired] public IReadOnlyList<PnlPoint> Points { get; set; } =
        System.Array.Empty<PnlPoint>();
    /// <summary>
    /// Width and Height are viewBox units; on screen the SVG is stretched to 100% of its
    /// container's width while its CSS height is Height pixels.
    /// </summary>
    [Parameter] public double Width { get; set; } = 560;
    [Parameter] public double Height { get; set; } = 200;
    [Parameter] public bool Glow { get; set; }
    [Parameter] public bool Area { get; set; }

    /// <summary>
    /// Day-axis ticks as (point index, label), placed inside the usable
    /// [Pad, Width-Pad] band the points are spread over. A null or empty label draws a
    /// minor tick and no text. Null (default) keeps the start/end day labels.
    /// </summary>
    [Parameter] public IReadOnlyList<(int X, string? Label)>? XTicks { get; set; }

    /// <summary>
    /// Margin in viewBox units kept free on every side: the plot band runs from Pad to Width-Pad
    /// horizontally and from Pad to Height-Pad vertically, and the y-label column is padded by the
    /// same amount top and bottom.
    /// </summary>
    private const double Pad = 16;

    /// <summary>
    /// Invariant culture keeps a dot as the decimal separator, which SVG attribute syntax needs
    /// whatever the user's culture; "0.##" drops trailing zeros, so 16 becomes "16" and 41.256
    /// becomes "41.26".
    /// </summary>
    private static string F(double d) => d.ToString("0.##", System.Globalization.CultureInfo.InvariantCulture);

    /// <summary>
    /// Builds the space-separated "x,y x,y ..." list that both the polyline and polygon points
    /// attributes take.
    /// </summary>
    private static string Join(IReadOnlyList<Pt> pts) =>
        string.Join(' ', pts.Select(p => F(p.X) + "," + F(p.Y)));

    /// <summary>
    /// Closes the line into a fillable shape: after the last point it drops to the bottom edge of
    /// the plot band at the last x, then runs back along that edge to the first x. With Height 200
    /// the baseline is 184. It indexes the first and last point, so the list must not be empty.
    /// </summary>
    private string AreaPoints(IReadOnlyList<Pt> pts)
    {
        double baselineY = Height - Pad;
        return Join(pts) + $" {F(pts[^1].X)},{F(baselineY)} {F(pts[0].X)},{F(baselineY)}";
    }

    /// <summary>
    /// Maps a point index to an x in [Pad, Width-Pad], spacing indices evenly: with Width 560 and 5
    /// points, index 2 gives 16 + 528 * 2 / 4 = 280. With one point the Count - 1 divisor would be
    /// zero, so the centre, 16 + 264 = 280, is used instead.
    /// </summary>
    private double XAt(int i)
    {
        double usable = Width - Pad * 2;
        return Pad + (Points.Count <= 1 ? usable / 2 : usable * i / (Points.Count - 1));
    }

    /// <summary>
    /// Day then month, two digits each, separated by a slash regardless of the current culture.
    /// </summary>
    private static string Day(System.DateOnly d) => d.ToString("dd/MM", System.Globalization.CultureInfo.InvariantCulture);

    /// <summary>
    /// Formats an axis value in the currency of the first point that has one.
    /// </summary>
    private string Label(long cents)
    {
        Money money = Money.Of(cents, Points.Select(p => p.Cumulative.Currency).FirstOrDefault(c => c != null)
                                      ?? Currency.Eur);
        return MoneyText.Signed(money);
    }

    private static MarkupString SvgText(double x, double y, string content) =>
        (MarkupString)$"<text x=\"{F(x)}\" y=\"{F(y)}\" text-anchor=\"middle\" dominant-baseline=\"middle\" fill=\"var(--text3)\" font-family=\"var(--mono)\" font-size=\"12\">{content}</text>";

    /// <summary>
    /// Sequence numbers are constants tied to code positions so Blazor's diff can match elements
    /// between renders. The loops below reuse the same numbers for every item, as the framework
    /// expects.
    /// </summary>
    protected override void BuildRenderTree(RenderTreeBuilder __builder)
    {
        if (Points.Count == 0)
        {
            // Keeps the chart's size with a placeholder text when there is no data.
            __builder.OpenElement(0, "div");
            __builder.AddAttribute(1, "class", "linechart");
            __builder.OpenElement(2, "div");
            __builder.AddAttribute(3, "class", "linechart-plot");
            // grid-column:1 / -1 makes the plot span every column of the wrapper's grid, taking
            // the space the y-label column would otherwise use, so the placeholder fills the full
            // width.
            __builder.AddAttribute(4, "style", "grid-column:1 / -1");
            __builder.OpenElement(5, "svg");
            __builder.AddAttribute(6, "viewBox", "0 0 " + F(Width) + " " + F(Height));
            __builder.AddAttribute(7, "preserveAspectRatio", "none");
            __builder.AddAttribute(8, "style", "width:100%;height:" + F(Height) + "px;display:block");
            __builder.AddAttribute(9, "xmlns", "http://www.w3.org/2000/svg");
            // The placeholder text is centred in the viewBox.
            __builder.AddContent(10, SvgText(Width / 2, Height / 2, "Nessun dato"));
            __builder.CloseElement();
            __builder.CloseElement();
            __builder.CloseElement();
            return;
        }

        // Only the cent values are charted; Day is read only for the default x-axis labels further
        // down.
        var cents = Points.Select(p => p.Cumulative.Cents.Value).ToList();
        // Clamping with 0 keeps zero inside the labelled range: a series [300, 500] is labelled
        // 500, 250, 0, and [-400, -100] is labelled 0, -200, -400.
        long minCents = System.Math.Min(0, cents.Min());
        long maxCents = System.Math.Max(0, cents.Max());
        // With an all-zero series both ends are 0, so max becomes 1 and the middle label, (0 + 1)
        // / 2 in integer division, is 0.
        if (maxCents == minCents)
        {
            // Avoid an empty label range for a flat series.
            maxCents = minCents + 1;
        }

        // Integer division truncates toward zero, so a range of -401 to 0 gives a middle of -200.
        long midCents = (minCents + maxCents) / 2;
        // Both the points and the zero line are computed from the raw cent values, not from the
        // clamped minCents and maxCents used for the labels.
        System.Collections.Generic.IReadOnlyList<Pt> pts =
            ChartGeometry.LinePoints(cents, Width, Height, Pad);
        double zeroY = ChartGeometry.ZeroY(cents, Height, Pad);

        __builder.OpenElement(11, "div");
        __builder.AddAttribute(12, "class", "linechart");
        __builder.OpenElement(13, "div");
        __builder.AddAttribute(14, "class", "linechart-y");
        __builder.AddAttribute(15, "style", "padding:" + F(Pad) + "px 0");
        // The y labels run top to bottom: max, middle, min.
        __builder.OpenElement(16, "span");
        __builder.AddContent(17, Label(maxCents));
        __builder.CloseElement();
        __builder.AddMarkupContent(18, "\r\n            ");
        __builder.OpenElement(19, "span");
        __builder.AddContent(20, Label(midCents));
        __builder.CloseElement();
        __builder.AddMarkupContent(21, "\r\n            ");
        __builder.OpenElement(22, "span");
        __builder.AddContent(23, Label(minCents));
        __builder.CloseElement();
        __builder.CloseElement();
        __builder.AddMarkupContent(24, "\r\n        ");
        __builder.OpenElement(25, "div");
        __builder.AddAttribute(26, "class", "linechart-plot");
        __builder.OpenElement(27, "svg");
        __builder.AddAttribute(28, "viewBox", "0 0 " + F(Width) + " " + F(Height));
        // preserveAspectRatio none stretches the viewBox horizontally with the container while the
        // height stays fixed, so everything inside the SVG is scaled unevenly. That is why the
        // x-axis labels are HTML below the SVG.
        __builder.AddAttribute(29, "preserveAspectRatio", "none");
        __builder.AddAttribute(30, "style", "width:100%;height:" + F(Height) + "px;display:block");
        __builder.AddAttribute(31, "xmlns", "http://www.w3.org/2000/svg");

        // The dashed zero reference line across the plot.
        __builder.OpenElement(32, "line");
        // The zero line covers only the plot band, from Pad to Width-Pad.
        __builder.AddAttribute(33, "x1", F(Pad));
        __builder.AddAttribute(34, "y1", F(zeroY));
        __builder.AddAttribute(35, "x2", F(Width - Pad));
        __builder.AddAttribute(36, "y2", F(zeroY));
        __builder.AddAttribute(37, "stroke", "var(--border)");
        __builder.AddAttribute(38, "stroke-dasharray", "3 3");
        __builder.AddAttribute(39, "stroke-width", "1");
        __builder.CloseElement();

        if (XTicks is not null)
        {
            foreach ((int px, string? tickLabel) in XTicks)
            {
                // The caller's point index goes to XAt unchanged; an index outside 0..Count-1 is
                // not clamped and lands outside the band.
                double x = XAt(px);
                // A labelled tick draws a faint dashed guide over the full height of the plot
                // band; its text is added later as an HTML span.
                if (!string.IsNullOrEmpty(tickLabel))
                {
                    __builder.OpenElement(40, "line");
                    __builder.AddAttribute(41, "x1", F(x));
                    __builder.AddAttribute(42, "y1", F(Pad));
                    __builder.AddAttribute(43, "x2", F(x));
                    __builder.AddAttribute(44, "y2", F(Height - Pad));
                    __builder.AddAttribute(45, "stroke", "var(--border)");
                    __builder.AddAttribute(46, "stroke-dasharray", "2 3");
                    __builder.AddAttribute(47, "stroke-width", "1");
                    __builder.AddAttribute(48, "opacity", "0.6");
                    __builder.CloseElement();
                }
                else
                {
                    // An unlabelled tick: a short mark below the plot.
                    __builder.OpenElement(49, "line");
                    __builder.AddAttribute(50, "x1", F(x));
                    __builder.AddAttribute(51, "y1", F(Height - Pad));
                    __builder.AddAttribute(52, "x2", F(x));
                    // The mark is 4 units long, running from the band's bottom edge into the lower
                    // padding.
                    __builder.AddAttribute(53, "y2", F(Height - Pad + 4));
                    __builder.AddAttribute(54, "stroke", "var(--border2)");
                    __builder.AddAttribute(55, "stroke-width", "1");
                    __builder.AddAttribute(56, "opacity", "0.8");
                    __builder.CloseElement();
                }
            }
        }

        // The count that decides here is the geometry's point list, not Points.
        if (pts.Count == 1)
        {
            // A single point has no polyline to draw: a dot is the line.
            __builder.OpenElement(57, "circle");
            __builder.AddAttribute(58, "cx", F(pts[0].X));
            __builder.AddAttribute(59, "cy", F(pts[0].Y));
            __builder.AddAttribute(60, "r", "3");
            __builder.AddAttribute(61, "fill", "var(--green)");
            __builder.CloseElement();
        }
        else
        {
            // The fill is emitted before any stroke so the lines paint over it.
            if (Area)
            {
                __builder.OpenElement(62, "defs");
                __builder.OpenElement(63, "linearGradient");
                __builder.AddAttribute(64, "id", gid);
                __builder.AddAttribute(65, "x1", "0");
                __builder.AddAttribute(66, "y1", "0");
                __builder.AddAttribute(67, "x2", "0");
                __builder.AddAttribute(68, "y2", "1");
                // The gradient runs top to bottom (y1 0 to y2 1), fading from green at 0.30
                // opacity to fully transparent.
                __builder.AddMarkupContent(69, "<stop offset=\"0%\" stop-color=\"var(--green)\" stop-opacity=\"0.30\"></stop>\r\n                                <stop offset=\"100%\" stop-color=\"var(--green)\" stop-opacity=\"0\"></stop>");
                __builder.CloseElement();
                __builder.CloseElement();
                __builder.AddMarkupContent(70, "\r\n                        ");
                __builder.OpenElement(71, "polygon");
                __builder.AddAttribute(72, "points", AreaPoints(pts));
                // The fill refers to this instance's gradient through gid.
                __builder.AddAttribute(73, "fill", "url(#" + gid + ")");
                __builder.AddAttribute(74, "stroke", "none");
                __builder.CloseElement();
            }

            // The glow is two wider, fainter copies of the line (6 wide at 0.16 opacity, then 3.5
            // at 0.28) that must come before the main stroke so it stays on top.
            if (Glow)
            {
                __builder.OpenElement(75, "polyline");
                __builder.AddAttribute(76, "points", Join(pts));
                __builder.AddAttribute(77, "fill", "none");
                __builder.AddAttribute(78, "stroke", "var(--green)");
                __builder.AddAttribute(79, "stroke-width", "6");
                __builder.AddAttribute(80, "opacity", "0.16");
                __builder.AddAttribute(81, "stroke-linejoin", "round");
                __builder.AddAttribute(82, "stroke-linecap", "round");
                __builder.CloseElement();
                __builder.AddMarkupContent(83, "\r\n                        ");
                __builder.OpenElement(84, "polyline");
                __builder.AddAttribute(85, "points", Join(pts));
                __builder.AddAttribute(86, "fill", "none");
                __builder.AddAttribute(87, "stroke", "var(--green)");
                __builder.AddAttribute(88, "stroke-width", "3.5");
                __builder.AddAttribute(89, "opacity", "0.28");
                __builder.AddAttribute(90, "stroke-linejoin", "round");
                __builder.AddAttribute(91, "stroke-linecap", "round");
                __builder.CloseElement();
            }

            // The main 2-wide stroke is drawn last, above the area and the glow.
            __builder.OpenElement(92, "polyline");
            __builder.AddAttribute(93, "points", Join(pts));
            __builder.AddAttribute(94, "fill", "none");
            __builder.AddAttribute(95, "stroke", "var(--green)");
            __builder.AddAttribute(96, "stroke-width", "2");
            __builder.AddAttribute(97, "stroke-linejoin", "round");
            __builder.AddAttribute(98, "stroke-linecap", "round");
            __builder.CloseElement();
        }

        // These close the svg and the plot div; the x-axis row follows as their sibling inside the
        // linechart wrapper.
        __builder.CloseElement();
        __builder.CloseElement();
        if (XTicks is not null)
        {
            // Labels are plain HTML spans positioned at the same percentage of the
            // width the SVG uses, so they do not stretch with the viewBox.
            __builder.OpenElement(99, "div");
            __builder.AddAttribute(100, "class", "linechart-x linechart-x-ticks");
            // This is a second pass over XTicks. Only labelled entries get text, and unlabelled
            // ones stay as marks only.
            foreach ((int px, string? tickLabel) in XTicks)
            {
                if (!string.IsNullOrEmpty(tickLabel))
                {
                    __builder.OpenElement(101, "span");
                    // Converts the viewBox x into a percentage of Width so the label follows the
                    // stretched SVG: x 280 with Width 560 gives left:50%.
                    __builder.AddAttribute(102, "style", "left:" + F((XAt(px) / Width) * 100) + "%");
                    __builder.AddContent(103, tickLabel);
                    __builder.CloseElement();
                }
            }

            __builder.CloseElement();
        }
        else
        {
            __builder.OpenElement(104, "div");
            __builder.AddAttribute(105, "class", "linechart-x");
            __builder.OpenElement(106, "span");
            __builder.AddContent(107, Day(Points[0].Day));
            __builder.CloseElement();
            // With one point the first and last day are the same, so only one label is shown.
            if (Points.Count > 1)
            {
                __builder.OpenElement(108, "span");
                __builder.AddContent(109, Day(Points[^1].Day));
                __builder.CloseElement();
            }

            __builder.CloseElement();
        }

        // Closes the outer linechart wrapper opened before the y-axis column.
        __builder.CloseElement();
    }
}
