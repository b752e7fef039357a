namespace MelraNo.Core.Overlay;

/// <summary>Il box di un posto: dove sta, a quale ancora appartiene e il testo (o i pezzi colorati) da mostrare.</summary>
public sealed record SeatBox(OverlayBox Box, int AnchorIndex, string Text, IReadOnlyList<SeatTextRun>? Runs = null);
