namespace MelraNo.Core.Access;

/// <summary>Lo stato del contatto col server: raggiungibile, in avviso (conto alla rovescia) o bloccato.</summary>
public enum ServerContactState
{
    Reachable, Warn, Blocked
}
