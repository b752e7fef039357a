/*
 * Converts overlay sizes between pixels and device-independent units, with 96 DPI as the scale
 * where the two match; a DPI of zero or below throws.
 */
using System;

namespace MelraNo.Core.Overlay;

/// <summary>Conversione device-independent (96 DPI di riferimento) ⇄ pixel per l'overlay.</summary>
public static class DipMath
{
    public const int StandardDpi = 96;

    public static double ToDip(int px, int dpi) { EnsurePositive(dpi); return px * (double)StandardDpi / dpi; }

    public static int ToPx(double dip, int dpi)
    {
        EnsurePositive(dpi);
        // Example: 5 dip at 144 DPI gives 7.5, which rounds away from zero to 8 px.
        return (int)System.Math.Round(dip * dpi / StandardDpi, MidpointRounding.AwayFromZero);
    }

    private static void EnsurePositive(int dpi)
    {
        if (dpi <= 0) throw new ArgumentOutOfRangeException(nameof(dpi), dpi, "Il DPI deve essere > 0.");
    }
}
