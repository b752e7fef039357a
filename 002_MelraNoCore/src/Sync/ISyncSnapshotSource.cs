namespace MelraNo.Core.Sync;

/// <summary>Quello che la sync legge dal database locale.</summary>
public interface ISyncSnapshotSource
{
    IReadOnlyList<SyncContextSnapshot> ReadCounterContexts();

    /// <summary>Le chiavi <c>piattaforma|nickname_norm</c> degli hero dell'account.</summary>
    IReadOnlySet<string> ReadHeroPlayerKeys();

    IReadOnlyList<CloudNote> ReadLocalNotes();

    IReadOnlyList<BankrollMovementRow> ReadBankrollMovements();

    IReadOnlyList<BankrollSnapshotRow> ReadBankrollSnapshots();
}
