using System.Security.Cryptography;
using System.Text;
using MelraNo.Core.Configuration;

namespace MelraNo.Core.Updates;

/// <summary>Che cosa ha detto il registro: una versione dichiarata (firmata se ci sono chiavi) o silenzio.</summary>
public abstract record ClientVersionAnswer
{
    private ClientVersionAnswer() { }

    public sealed record Declared(ClientVersion Latest) : ClientVersionAnswer;

    public sealed record Silent : ClientVersionAnswer;

    /// <summary>
    /// A release counts as declared when its version parses and, with trusted keys in Production, its
    /// signature over <c>version|packageSha256|setupSha256</c> verifies; otherwise it is silence.
    /// </summary>
    public static ClientVersionAnswer From(ClientRelease release, AppEnvironment env, IReadOnlyList<string> trustedKeys,
        out ManifestSignatureVerdict signature)
    {
        signature = trustedKeys.Count == 0 || env == AppEnvironment.Development
            ? ManifestSignatureVerdict.NotChecked
            : Verify(release, trustedKeys);
        if (signature is ManifestSignatureVerdict.NullSignature or ManifestSignatureVerdict.Invalid) return new Silent();
        return ClientVersion.TryParse(release.Version, out var version) ? new Declared(version) : new Silent();
    }

    private static ManifestSignatureVerdict Verify(ClientRelease release, IReadOnlyList<string> keys)
    {
        if (string.IsNullOrWhiteSpace(release.Signature)) return ManifestSignatureVerdict.NullSignature;
        var payload = Encoding.UTF8.GetBytes($"{release.Version}|{release.PackageSha256}|{release.SetupSha256}");
        try
        {
            var sig = Convert.FromBase64String(release.Signature);
            foreach (var key in keys)
            {
                using var ecdsa = ECDsa.Create();
                ecdsa.ImportSubjectPublicKeyInfo(Convert.FromBase64String(key), out _);
                if (ecdsa.VerifyData(payload, sig, HashAlgorithmName.SHA256)) return ManifestSignatureVerdict.Valid;
            }
        }
        catch (FormatException) { }
        catch (CryptographicException) { }
        return ManifestSignatureVerdict.Invalid;
    }
}
