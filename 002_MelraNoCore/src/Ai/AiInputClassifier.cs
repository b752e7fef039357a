namespace MelraNo.Core.Ai;

/// <summary>Classifica il testo del box dell'IA.</summary>
public static class AiInputClassifier
{
    /// <summary>
    /// Text a parser recognizes is a pasted hand; a hand number in a platform's syntax, or a bare
    /// number (with an optional leading #), is a hand id; anything else is nothing to analyse.
    /// </summary>
    public static AiInputKind Classify(string text, bool recognizedAsHand, string? handIdInText)
    {
        if (string.IsNullOrWhiteSpace(text)) return AiInputKind.None;
        if (recognizedAsHand) return AiInputKind.Raw;
        if (handIdInText is not null) return AiInputKind.HandId;
        var t = text.Trim().TrimStart('#');
        return t.Length > 0 && t.All(char.IsAsciiDigit) ? AiInputKind.HandId : AiInputKind.None;
    }
}
