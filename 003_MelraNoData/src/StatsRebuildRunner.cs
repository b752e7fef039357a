using MelraNo.Core.Players;

namespace MelraNo.Data;

/// <summary>
/// Runs <see cref="StatsRebuilder"/> on a background thread while hands are pending (stored before
/// their counters, or of another stats generation), with <see cref="StatsRebuildStatus"/> set meanwhile.
/// </summary>
public sealed class StatsRebuildRunner
{
    private readonly StatsRebuilder _rebuilder;
    private readonly StatsRebuildStatus _status;
    private int _running;

    public StatsRebuildRunner(StatsRebuilder rebuilder, StatsRebuildStatus status)
    {
        _rebuilder = rebuilder;
        _status = status;
    }

    /// <summary>Starts a pass unless one is running; the task ends when nothing is pending.</summary>
    public Task RunAsync() =>
        Interlocked.Exchange(ref _running, 1) == 1 ? Task.CompletedTask : Task.Run(() =>
        {
            try
            {
                _rebuilder.Restart();
                _rebuilder.ResetIfOtherGeneration();
                if (_rebuilder.Pending() == 0) return;
                _status.Set(true);
                while (!_rebuilder.Step().Done) { }
            }
            finally
            {
                _status.Set(false);
                Volatile.Write(ref _running, 0);
            }
        });
}
