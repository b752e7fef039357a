namespace MelraNo.Core.Overlay;

/// <summary>Rettangolo di un elemento dell'overlay, in pixel.</summary>
public readonly record struct OverlayBox(OverlayBoxKind Kind, int Left, int Top, int Width, int Height)
{
    /// <summary>
    /// Exclusive edge: a box at Left 10 with Width 5 has Right 15.
    /// </summary>
    public int Right => Left + Width;

    public int Bottom => Top + Height;
}
