using MelraNo.Core.Players;

namespace MelraNo.Data;

/// <summary>
/// Runs <see cref="StatsRebuilder"/> on a background thread while hands are pending (stored before
/// their counters, or of another stats generation), with <see cref="StatsRebuildStatus"/> set meanwhile.
/// </summary>
public sealed class StatsRebuildRunner(StatsRebuilder rebuilder, StatsRebuildStatus status)
{
    private int _running;

    /// <summary>Starts a pass unless one is running; the task ends when nothing is pending.</summary>
    public Task RunAsync() =>
        Interlocked.Exchange(ref _running, 1) == 1 ? Task.CompletedTask : Task.Run(() =>
        {
            try
            {
                rebuilder.Restart();
                rebuilder.ResetIfOtherGeneration();
                if (rebuilder.Pending() == 0) return;
                status.Set(true);
                while (!rebuilder.Step().Done) { }
            }
            finally
            {
                status.Set(false);
                Volatile.Write(ref _running, 0);
            }
        });
}
