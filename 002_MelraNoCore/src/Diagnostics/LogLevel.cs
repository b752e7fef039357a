namespace MelraNo.Core.Diagnostics;

/// <summary>Livelli del registro attività, dal meno al più grave.</summary>
public enum LogLevel
{
    Info, Ok, Warn, Error
}
