namespace MelraNo.Data;

/// <summary>
/// Immutable 2-D point.
/// </summary>
/// <param name="X">X coordinate.</param>
/// <param name="Y">Y coordinate.</param>
public readonly record struct Pt(double X, double Y);
