/*
 * Models what the withdrawal read returns: either an account email with its contracts, or a
 * refusal or failure, each as a nested record.
 */
namespace MelraNo.Cloud.Withdrawal;

public sealed record WithdrawalContract(
    string            Kind,
    string            Reference,
    DateTime          ConcludedAtUtc,
    DateOnly          LastDay,
    long?             AmountCents,
    string            Currency,
    string            StatementTemplate,
    bool              ProofRequired,
    string            Consequences);

public sealed record WithdrawalList(
    string                            Email,
    IReadOnlyList<WithdrawalContract> Contracts);

public abstract record WithdrawalListResult
{
    /// <summary>
    /// The private constructor lets only the nested records derive, so Ok, Refused and Failure are
    /// the only outcomes callers must match.
    /// </summary>
    private WithdrawalListResult() { }

    public sealed record Ok(WithdrawalList List) : WithdrawalListResult;
    public sealed record Refused(string Code, string Reason) : WithdrawalListResult;
    public sealed record Failure(string Code, string Message) : WithdrawalListResult;
}
