using MelraNo.Core.Parsing;
using MelraNo.Core.Tracking;

namespace MelraNo.Core.Overlay;

/// <summary>Un box trascinato in calibrazione: il tavolo, l'ancora e la nuova posizione in pixel della finestra.</summary>
public sealed record SeatDragCommand(TableRef Table, int RingSize, int AnchorIndex, int XPx, int YPx, WindowRect Bounds);
