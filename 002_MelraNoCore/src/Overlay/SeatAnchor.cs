namespace MelraNo.Core.Overlay;

/// <summary>Dove sta il box di un posto, in frazioni della finestra (0..1), come lo salva la calibrazione.</summary>
public sealed record SeatAnchor(double X, double Y);
