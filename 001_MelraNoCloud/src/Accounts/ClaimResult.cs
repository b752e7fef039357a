namespace MelraNo.Cloud.Accounts;

public abstract record ClaimResult
{
    /// <summary>
    /// The private constructor keeps the outcomes closed to Ok, Taken and Failure.
    /// </summary>
    private ClaimResult() { }

    public sealed record Ok() : ClaimResult;

    /// <summary>Username già preso da un altro account.</summary>
    public sealed record Taken() : ClaimResult;

    public sealed record Failure(string Code, string Message) : ClaimResult;
}
