namespace MelraNo.Cloud.Updates;

/// <summary>Risposta sulla versione del client.</summary>
public abstract record ClientVersionReply
{
    /// <summary>
    /// The private constructor limits replies to Ok and Unreachable, so callers can match both
    /// cases exhaustively.
    /// </summary>
    private ClientVersionReply() { }

    /// <summary>Versione trovata.</summary>
    public sealed record Ok(MelraNo.Core.Updates.ClientRelease Release) : ClientVersionReply;

    /// <summary>Nessuna versione letta; il codice dice perché.</summary>
    public sealed record Unreachable(string Code) : ClientVersionReply;
}
