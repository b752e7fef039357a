namespace MelraNo.Core.Updates;

/// <summary>Esito della verifica della firma del manifesto di release.</summary>
public enum ManifestSignatureVerdict
{
    NotChecked, Valid, NullSignature, Invalid
}
