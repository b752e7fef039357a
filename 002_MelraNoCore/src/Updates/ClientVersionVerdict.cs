namespace MelraNo.Core.Updates;

/// <summary>
/// Che cosa fare della versione in esecuzione: proseguire, aggiornare per forza, fermarsi perché il
/// registro tace da troppo (Degraded) o perché non ha mai risposto (Unverifiable).
/// </summary>
public enum ClientVersionVerdict
{
    Current, Blocked, Degraded, Unverifiable
}
