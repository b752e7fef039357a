namespace MelraNo.Core.Hands;

/// <summary>Il nome di una posizione come lo scrive il dominio (<c>UTG+1</c>, <c>BTN</c>, ...).</summary>
public static class PositionName
{
    public static IReadOnlyList<string> All { get; } = ["UTG", "UTG+1", "UTG+2", "MP", "HJ", "CO", "BTN", "SB", "BB"];

    public static string Of(TablePosition position) => All[(int)position];

    public static bool TryParse(string? text, out TablePosition position)
    {
        var i = text is null ? -1 : All.ToList().FindIndex(n => string.Equals(n, text.Trim(), StringComparison.OrdinalIgnoreCase));
        position = i >= 0 ? (TablePosition)i : default;
        return i >= 0;
    }
}
