namespace MelraNo.Cloud.Auth;

/// <summary>Esito di una operazione cloud senza sessione in uscita.</summary>
public abstract record CloudResult
{
    /// <summary>
    /// The private constructor closes the hierarchy: only the nested Ok and Failure records can
    /// derive from CloudResult.
    /// </summary>
    private CloudResult() { }

    public sealed record Ok : CloudResult;

    public sealed record Failure(string Code, string Message) : CloudResult;
}
