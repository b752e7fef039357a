namespace MelraNo.Core.Diagnostics;

/// <summary>Registro attività dell'applicazione (console di debug, log di supporto).</summary>
public interface IActivityLog
{
    void Info(string message);
    void Ok(string message);
    void Warn(string message);
    void Error(string message);
}
