namespace MelraNo.Cloud.Accounts;

/// <summary>
/// The outcome of the closure attempt that needs to cross from a mutation view into the
/// next selection process. Holding this across view construction keeps the success notice
/// intact while selection workflows are still being rebuilt around the global shell.
/// </summary>
public sealed record AccountClosureReceipt(DateTimeOffset? PurgeAfter, DateTimeOffset? WithdrawalSubmittedAt, string? Email = null);

/// <summary>Consumes the one-shot post-closure receipt exactly once.</summary>
public sealed class AccountClosureNotice
{
    private readonly Lock _gate = new();
    private AccountClosureReceipt? _receipt;

    public void Set(DateTimeOffset purgeAfter, string? email = null)
    {
        // A later Set or SetWithdrawal replaces any unconsumed receipt; only the newest survives.
        lock (_gate) _receipt = new AccountClosureReceipt(purgeAfter, null, email);
    }

    public void SetWithdrawal(DateTimeOffset submittedAt, DateTimeOffset? purgeAfter, string? email = null)
    {
        // A withdrawal receipt carries the submission time and may have no purge date.
        lock (_gate) _receipt = new AccountClosureReceipt(purgeAfter, submittedAt, email);
    }

    /// <summary>
    /// Read and clear happen under one lock, so two screens racing cannot both show the notice.
    /// </summary>
    public bool TryConsume(out AccountClosureReceipt receipt)
    {
        lock (_gate)
        {
            if (_receipt is not null)
            {
                receipt = _receipt;
                _receipt = null;
                return true;
            }
            // On false the out value is an empty receipt with both dates null, never the last
            // consumed one.
            receipt = new AccountClosureReceipt(null, null);
            return false;
        }
    }
}
