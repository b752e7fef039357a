namespace MelraNo.Core.Sync;

/// <summary>Quello che la sync scrive nel database locale dopo un pull.</summary>
public interface ISyncSnapshotSink
{
    /// <summary>Sostituisce in blocco i contatori venuti dagli altri device.</summary>
    void ReplaceExternal(IReadOnlyList<SyncContextSnapshot> external);

    void UpsertCloudOpponents(IReadOnlyList<SyncPlayer> opponents);

    void ApplyCloudNotes(IReadOnlyList<CloudNote> cloudNotes);

    void ApplyCloudBankroll(IReadOnlyList<BankrollMovementRow> movements, IReadOnlyList<BankrollSnapshotRow> snapshots);
}
