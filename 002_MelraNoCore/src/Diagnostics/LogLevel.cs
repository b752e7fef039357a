namespace MelraNo.Core.Diagnostics;

/// <summary>Il livello di un messaggio del registro, dal meno al più grave; persistito per nome.</summary>
public enum LogLevel
{
    Info, Ok, Warn, Error
}
