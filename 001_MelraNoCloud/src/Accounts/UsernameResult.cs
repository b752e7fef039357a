namespace MelraNo.Cloud.Accounts;

/// <summary>
/// Esito della lettura dello username dell'account.
/// </summary>
public abstract record UsernameResult
{
    /// <summary>
    /// The private constructor limits subtypes to the nested records, so a switch over them is
    /// exhaustive.
    /// </summary>
    private UsernameResult() { }

    /// <summary>Username registrato; <c>null</c> se l'account non ne ha ancora uno.</summary>
    public sealed record Ok(string? Username) : UsernameResult;

    public sealed record Failure(string Code, string Message) : UsernameResult;
}
