namespace MelraNo.Core.Updates;

/// <summary>
/// Le chiavi pubbliche (SubjectPublicKeyInfo ECDSA P-256, base64) che firmano il manifesto di release.
/// Vuoto: nessuna chiave compilata, il manifesto è accettato senza firma.
/// </summary>
public static class UpdateSigningKeys
{
    public static readonly IReadOnlyList<string> Trusted = [];
}
