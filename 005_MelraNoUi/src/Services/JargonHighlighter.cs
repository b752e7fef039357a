using System.Net;
using System.Text.RegularExpressions;
using MelraNo.Core.Ai;

namespace MelraNo.Ui.Services;

/// <summary>Marks the jargon of an analysis's HTML with its gloss as a tooltip; tags are left alone.</summary>
public static partial class JargonHighlighter
{
    public static string Annotate(string html, IReadOnlyDictionary<string, string> glossByCode)
    {
        foreach (var term in JargonGlossary.Terms.Where(t => glossByCode.ContainsKey(t.Code)))
        {
            var pattern = JargonGlossary.PatternOf(term);
            var title = WebUtility.HtmlEncode(glossByCode[term.Code]);
            html = InText(html, text => pattern.Replace(text, m => $"<abbr class=\"jargon\" title=\"{title}\">{m.Value}</abbr>"));
        }
        return html;
    }

    /// <summary>Applies <paramref name="change"/> to the text between tags, never inside a tag or an abbr already made.</summary>
    internal static string InText(string html, Func<string, string> change)
    {
        var parts = Tag().Split(html);
        var insideAbbr = false;
        for (var i = 0; i < parts.Length; i++)
        {
            if (parts[i].StartsWith('<'))
            {
                if (parts[i].StartsWith("<abbr", StringComparison.OrdinalIgnoreCase)) insideAbbr = true;
                else if (parts[i].StartsWith("</abbr", StringComparison.OrdinalIgnoreCase)) insideAbbr = false;
            }
            else if (!insideAbbr)
                parts[i] = change(parts[i]);
        }
        return string.Concat(parts);
    }

    [GeneratedRegex("(<[^>]*>)")]
    private static partial Regex Tag();
}
