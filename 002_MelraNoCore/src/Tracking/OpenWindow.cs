using MelraNo.Core.Parsing;

namespace MelraNo.Core.Tracking;

/// <summary>Una finestra aperta come la vede la sorgente delle finestre: handle, titolo/processo, rettangolo e se è coperta.</summary>
public sealed record OpenWindow(nint Handle, WindowInfo Info, WindowRect Bounds, bool Obscured = false);
