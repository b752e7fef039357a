using System.Globalization;

namespace MelraNo.Ui.Services;

/// <summary>
/// Local history of delivered analyses: one text file per analysis under <c>{root}/{username}/</c>
/// (the folder the account page names).
/// </summary>
public sealed class AnalysisHistoryStore(string root)
{
    public string Root => root;

    public void Append(string username, DateTimeOffset at, string handId, string stakeLevel, int tableSize, string analysis)
    {
        var dir = Path.Combine(root, Safe(username));
        Directory.CreateDirectory(dir);
        var name = at.ToString("yyyyMMdd-HHmmss", CultureInfo.InvariantCulture) + "_" + Safe(handId) + ".md";
        File.WriteAllText(Path.Combine(dir, name),
            $"# {handId}\n{stakeLevel} · {tableSize}-max · {at.ToString("u", CultureInfo.InvariantCulture)}\n\n{analysis}\n");
    }

    private static string Safe(string s) => string.Concat(s.Select(c => Path.GetInvalidFileNameChars().Contains(c) ? '_' : c));
}
