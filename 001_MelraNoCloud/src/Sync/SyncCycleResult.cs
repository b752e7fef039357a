namespace MelraNo.Cloud.Sync;

/// <summary>
/// Esito di un ciclo <em>push poi pull</em>: il Push gira
/// sempre per primo; se il Push fallisce il Pull non viene tentato —
/// ripoterebbe in locale lo stato del server mentre qualcosa non è stato
/// salvato, che è invertire push e pull, l'errore più insidioso.
/// <see cref="Pull"/> è <c>null</c> quando il ciclo si chiude prima.
/// </summary>
public sealed record SyncCycleResult(SyncRunResult Push, SyncRunResult? Pull);
