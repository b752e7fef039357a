namespace MelraNo.Core.Players;

/// <summary>Le note personali su un giocatore: al massimo <see cref="MaxLength"/> caratteri.</summary>
public static class PlayerNotes
{
    public const int MaxLength = 400;

    /// <summary>La nota ripulita e tagliata; <c>null</c> quando resta vuota.</summary>
    public static string? Clamp(string? note)
    {
        var t = note?.Trim();
        if (string.IsNullOrEmpty(t)) return null;
        return t.Length <= MaxLength ? t : t[..MaxLength].TrimEnd();
    }
}
