namespace MelraNo.Core.Parsing;

/// <summary>Una finestra aperta sul desktop: il titolo e il processo che la possiede.</summary>
public sealed record WindowInfo(string Title, string ProcessName);
