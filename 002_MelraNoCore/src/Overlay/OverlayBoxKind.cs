namespace MelraNo.Core.Overlay;

/// <summary>Che cosa disegna un box dell'overlay.</summary>
public enum OverlayBoxKind
{
    Seat
}
