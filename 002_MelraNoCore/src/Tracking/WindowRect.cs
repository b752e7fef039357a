namespace MelraNo.Core.Tracking;

/// <summary>Il rettangolo di una finestra, in pixel fisici.</summary>
public readonly record struct WindowRect(int Left, int Top, int Width, int Height);
