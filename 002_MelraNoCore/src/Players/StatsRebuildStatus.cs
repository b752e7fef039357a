namespace MelraNo.Core.Players;

/// <summary>Se le statistiche sono in ricostruzione; chi le mostra si aggiorna su <see cref="Changed"/>.</summary>
public sealed class StatsRebuildStatus
{
    public bool InProgress { get; private set; }

    public event Action? Changed;

    public void Set(bool inProgress)
    {
        if (InProgress == inProgress) return;
        InProgress = inProgress;
        Changed?.Invoke();
    }
}
