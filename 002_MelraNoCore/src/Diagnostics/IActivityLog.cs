namespace MelraNo.Core.Diagnostics;

/// <summary>Il registro attività: messaggi brevi per livello, mai credenziali o dati personali.</summary>
public interface IActivityLog
{
    void Info(string message);

    void Ok(string message);

    void Warn(string message);

    void Error(string message);
}
