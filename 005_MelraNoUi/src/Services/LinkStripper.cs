using System.Text.RegularExpressions;

namespace MelraNo.Ui.Services;

/// <summary>Removes the links from the HTML of an AI analysis, keeping their text: the answer is untrusted.</summary>
public static partial class LinkStripper
{
    public static string Strip(string html) => Anchor().Replace(html, "$1");

    [GeneratedRegex(@"<a\b[^>]*>(.*?)</a>", RegexOptions.Singleline | RegexOptions.IgnoreCase)]
    private static partial Regex Anchor();
}
