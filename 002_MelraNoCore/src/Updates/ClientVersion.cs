/*
 * Parses and prints a three-part version number.
 */
using System.Globalization;

namespace MelraNo.Core.Updates;

/// <summary>La versione del client, <c>major.minor.patch</c>.</summary>
public sealed record ClientVersion(int Major, int Minor, int Patch)
{
    public static bool TryParse(string? text, out ClientVersion version)
    {
        version = null!;
        var parts = text?.Trim().Split('.');
        if (parts is not { Length: 3 }) return false;
        var n = new int[3];
        for (var i = 0; i < 3; i++)
            if (!int.TryParse(parts[i], NumberStyles.None, CultureInfo.InvariantCulture, out n[i])) return false;
        version = new ClientVersion(n[0], n[1], n[2]);
        return true;
    }

    public override string ToString() => $"{Major}.{Minor}.{Patch}";
}
