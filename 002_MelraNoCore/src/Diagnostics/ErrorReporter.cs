namespace MelraNo.Core.Diagnostics;

/// <summary>Scrive nel registro le eccezioni che nessuno ha gestito, con l'area in cui sono nate.</summary>
public sealed class ErrorReporter(IActivityLog log)
{
    public void Report(Exception error, string area) =>
        log.Error($"Errore non gestito [{area}]: {error.GetType().Name}: {error.Message}");
}
