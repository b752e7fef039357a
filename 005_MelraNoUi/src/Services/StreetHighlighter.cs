using System.Text.RegularExpressions;

namespace MelraNo.Ui.Services;

/// <summary>Colours the street names (preflop, flop, turn, river) in an analysis's HTML.</summary>
public static partial class StreetHighlighter
{
    public static string Annotate(string html) =>
        JargonHighlighter.InText(html, text => Street().Replace(text,
            m => $"<span class=\"street street-{m.Value.ToLowerInvariant().Replace("-", "")}\">{m.Value}</span>"));

    [GeneratedRegex(@"(?<![\w-])(pre-?flop|flop|turn|river)(?![\w-])", RegexOptions.IgnoreCase)]
    private static partial Regex Street();
}
