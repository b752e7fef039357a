namespace MelraNo.Core.Access;

/// <summary>
/// Quando la mancanza di contatto col server diventa avviso e poi blocco: un'ultima verifica
/// fallita avvisa, e dopo <see cref="BlockAfter"/> senza un contatto riuscito si blocca.
/// </summary>
public static class ServerContactPolicy
{
    public static readonly TimeSpan BlockAfter = TimeSpan.FromHours(2);

    public static ServerContactState Evaluate(TimeSpan sinceLastSuccess, bool lastProbeFailed)
    {
        if (!lastProbeFailed) return ServerContactState.Reachable;
        return sinceLastSuccess >= BlockAfter ? ServerContactState.Blocked : ServerContactState.Warn;
    }

    public static TimeSpan TimeUntilBlock(TimeSpan sinceLastSuccess) => BlockAfter - sinceLastSuccess;
}
