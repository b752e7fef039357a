using MelraNo.Core.Parsing;
using MelraNo.Core.Tracking;

namespace MelraNo.Core.Overlay;

/// <summary>Quel che l'HUD mostra su una finestra di tavolo.</summary>
public sealed record OverlayView(nint Handle, WindowRect Bounds, IReadOnlyList<SeatBox> Seats, TableRef Table, int RingSize);
