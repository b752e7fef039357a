/*
 * Reports a receipts fetch as Ok with its receipts, Refused with a reason, or Failure with a
 * message.
 */
using MelraNo.Core.Subscriptions;

namespace MelraNo.Cloud.Subscriptions;

public abstract record ReceiptsResult
{
    /// <summary>
    /// Private, so only the three nested records can derive.
    /// </summary>
    private ReceiptsResult()
    {
    }

    public sealed record Ok(IReadOnlyList<Receipt> Receipts) : ReceiptsResult;

    public sealed record Refused(string Code, string Reason) : ReceiptsResult;

    public sealed record Failure(string Code, string Message) : ReceiptsResult;
}
