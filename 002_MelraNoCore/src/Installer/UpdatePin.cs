using System.Security.Cryptography;
using MelraNo.Core.Updates;

namespace MelraNo.Core.Installer;

/// <summary>Il pacchetto scaricato si installa solo se il suo SHA-256 è quello dichiarato dalla release.</summary>
public static class UpdatePin
{
    public static UpdatePinVerdict Check(ReadOnlySpan<byte> package, ClientRelease release)
    {
        if (string.IsNullOrWhiteSpace(release.PackageSha256)) return UpdatePinVerdict.Unpinned;
        var actual = Convert.ToHexString(SHA256.HashData(package));
        return string.Equals(actual, release.PackageSha256.Trim(), StringComparison.OrdinalIgnoreCase)
            ? UpdatePinVerdict.Match
            : UpdatePinVerdict.Mismatch;
    }
}
