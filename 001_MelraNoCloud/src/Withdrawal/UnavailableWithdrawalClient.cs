/*
 * Answers both withdrawal calls without network traffic, each with an already-completed Failure
 * carrying the same fixed code and message.
 */
namespace MelraNo.Cloud.Withdrawal;

public sealed class UnavailableWithdrawalClient : IWithdrawalClient
{
    private const string Code    = "no_backend";
    private const string Message = "Server non raggiungibile in questo ambiente.";

    /// <summary>
    /// Token, arguments and cancellation are ignored, and the task is already complete, so awaiting
    /// it continues at once.
    /// </summary>
    public Task<WithdrawalListResult> GetAsync(string accessToken, CancellationToken ct = default)                                          => Task.FromResult<WithdrawalListResult>(new WithdrawalListResult.Failure(Code, Message));
    public Task<WithdrawalSubmitResult> SubmitAsync(string accessToken, string kind, string reference, string name, CancellationToken ct = default) => Task.FromResult<WithdrawalSubmitResult>(new WithdrawalSubmitResult.Failure(Code, Message));
}
