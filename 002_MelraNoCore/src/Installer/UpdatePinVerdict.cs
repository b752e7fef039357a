namespace MelraNo.Core.Installer;

/// <summary>Esito del confronto tra il pacchetto scaricato e l'hash SHA-256 dichiarato per la release.</summary>
public enum UpdatePinVerdict
{
    Match, Mismatch, Unpinned
}
