namespace MelraNo.Core.Parsing;

/// <summary>Trova le cartelle di hand history dei client installati, dalle indicazioni dei parser.</summary>
public static class HhFolderDetector
{
    /// <summary>Le cartelle esistenti che i parser attivi indicano, con o senza mani.</summary>
    public static IReadOnlyList<DetectedHhFolder> DetectDefault(HandParserRegistry registry)
    {
        var found = new List<DetectedHhFolder>();
        foreach (var parser in registry.Enabled)
            foreach (var hint in parser.HhLocationHints)
                foreach (var dir in Expand(Root(hint.Root), hint.Pattern))
                    found.Add(new DetectedHhFolder(parser.Code, dir, ContainsHands(parser, dir, hint.Depth)));
        return found;
    }

    /// <summary>Le cartelle trovate che non sono già nell'elenco, né dentro una sua cartella.</summary>
    public static IReadOnlyList<DetectedHhFolder> SelectNotCovered(IReadOnlyList<DetectedHhFolder> found, IEnumerable<string> paths)
    {
        var covered = paths.Where(p => !string.IsNullOrWhiteSpace(p)).Select(Normal).ToList();
        var result = new List<DetectedHhFolder>();
        foreach (var f in found)
        {
            var path = Normal(f.Path);
            if (covered.Any(c => path.Equals(c, StringComparison.OrdinalIgnoreCase)
                || path.StartsWith(c + Path.DirectorySeparatorChar, StringComparison.OrdinalIgnoreCase))) continue;
            covered.Add(path);
            result.Add(f);
        }
        return result;
    }

    private static string Normal(string path) => Path.TrimEndingDirectorySeparator(Path.GetFullPath(path.Trim()));

    private static string Root(HhRoot root) => root switch
    {
        HhRoot.LocalApplicationData => Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
        _ => "",
    };

    /// <summary>Segue il percorso cartella per cartella; un segmento con <c>*</c> vale per ogni cartella che combacia.</summary>
    private static IEnumerable<string> Expand(string root, string pattern)
    {
        IEnumerable<string> dirs = Directory.Exists(root) ? [root] : [];
        foreach (var segment in pattern.Split('\\', '/', StringSplitOptions.RemoveEmptyEntries))
            dirs = dirs.SelectMany(d => Directory.EnumerateDirectories(d, segment, new EnumerationOptions { IgnoreInaccessible = true, MatchCasing = MatchCasing.CaseInsensitive })).ToList();
        return dirs;
    }

    private static bool ContainsHands(IHandHistoryParser parser, string dir, int depth) =>
        Directory.EnumerateFiles(dir, "*", new EnumerationOptions { RecurseSubdirectories = true, MaxRecursionDepth = depth, IgnoreInaccessible = true })
            .Any(f => parser.HhFileExtensions.Contains(Path.GetExtension(f), StringComparer.OrdinalIgnoreCase) && parser.IsHhFileName(f));
}
