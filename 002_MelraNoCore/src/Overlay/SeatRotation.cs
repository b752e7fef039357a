namespace MelraNo.Core.Overlay;

/// <summary>Di quanti posti ruotare l'anello prima di disegnarlo (0: come nella mano).</summary>
public readonly record struct SeatRotation(int Steps);
