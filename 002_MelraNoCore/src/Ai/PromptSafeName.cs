using System.Text;

namespace MelraNo.Core.Ai;

/// <summary>Un nick reso sicuro da mettere in un prompt o in una riga: solo caratteri stampabili, niente a capo né markup.</summary>
public static class PromptSafeName
{
    public static string Of(string name)
    {
        if (string.IsNullOrEmpty(name)) return "";
        var sb = new StringBuilder(name.Length);
        foreach (var c in name)
            sb.Append(char.IsControl(c) || c is '<' or '>' or '`' or '*' or '[' or ']' ? '_' : c);
        return sb.ToString().Trim();
    }
}
