namespace MelraNo.Cloud.Sync;

/// <summary>
/// Esito del singolo push di un record. Non è un errore di trasporto:
/// un push riuscito può comunque <i>rifiutare</i> il record, e non è
/// lecito appiattire la cosa in «inviato» — né saltarlo.
/// </summary>
public abstract record SyncPushResult
{
    /// <summary>
    /// The private constructor means only the nested records can derive from this type, so the
    /// cases listed here are the full set.
    /// </summary>
    private SyncPushResult() { }

    /// <summary>Accettato e applicato dal cloud.</summary>
    public sealed record Applied(int Counters) : SyncPushResult;

    /// <summary>
    /// Riconosciuto ma già applicato. È un «fatto», come
    /// <see cref="Applied"/>.
    /// </summary>
    public sealed record AlreadyApplied : SyncPushResult;

    /// <summary>
    /// Il backend ha risposto <c>device_not_active</c>: questo computer non
    /// è più il device attivo.
    /// </summary>
    public sealed record DeviceNotActive : SyncPushResult;

    /// <summary>
    /// Rifiuto del record (risposta <c>!ok</c>), con codice e messaggio.
    /// </summary>
    public sealed record Failure(string Code, string Message) : SyncPushResult;
}
