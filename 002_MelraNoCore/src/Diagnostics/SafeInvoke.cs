namespace MelraNo.Core.Diagnostics;

/// <summary>Avvia un lavoro asincrono da un gestore di eventi: l'eccezione va al registro invece di chiudere il processo.</summary>
public static class SafeInvoke
{
    public static async void Run(Func<Task> work, ErrorReporter reporter, string area)
    {
        try { await work(); }
        catch (Exception ex) { reporter.Report(ex, area); }
    }
}
