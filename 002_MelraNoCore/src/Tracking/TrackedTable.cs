using MelraNo.Core.Parsing;

namespace MelraNo.Core.Tracking;

/// <summary>Una finestra di tavolo seguita: il suo handle, il tavolo che mostra e dove sta.</summary>
public sealed record TrackedTable(nint Handle, TableRef Table, WindowRect Bounds);
