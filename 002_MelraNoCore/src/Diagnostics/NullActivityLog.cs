namespace MelraNo.Core.Diagnostics;

/// <summary>Un registro che scarta tutto, per chi non ne riceve uno.</summary>
public sealed class NullActivityLog : IActivityLog
{
    public static readonly NullActivityLog Instance = new();

    private NullActivityLog() { }

    public void Info(string message) { }

    public void Ok(string message) { }

    public void Warn(string message) { }

    public void Error(string message) { }
}
