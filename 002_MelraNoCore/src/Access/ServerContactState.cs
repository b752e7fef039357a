namespace MelraNo.Core.Access;

/// <summary>Lo stato del contatto col server: raggiungibile, in avviso (ultima verifica fallita), bloccato.</summary>
public enum ServerContactState
{
    Reachable, Warn, Blocked
}
