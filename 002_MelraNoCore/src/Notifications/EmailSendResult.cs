namespace MelraNo.Core.Notifications;

/// <summary>
/// Pure delivery outcome for the email pipeline. Boundary code maps the
/// provider's reply — a Resend message id, a bounce, a throttle — into one of these;
/// everything above the sending boundary reasons about the outcome rather than the
/// provider's wire shape.
/// </summary>
public abstract record EmailSendResult
{
    /// <summary>
    /// The private constructor closes the hierarchy, so Ok and Failure are the only outcomes and a
    /// switch over them covers every case.
    /// </summary>
    private EmailSendResult() { }

    /// <summary>The provider accepted the message for delivery; the id joins bounce events back to it.</summary>
    public sealed record Ok(string ProviderId) : EmailSendResult;

    /// <summary>
    /// The message did not go out. Retryable for transient outcomes (internal error, rate limit);
    /// not retryable for the permanent ones (bounce, invalid recipient) — the queue retries
    /// differently in each case.
    /// </summary>
    public sealed record Failure(string Code, string Message, bool Retryable) : EmailSendResult;
}
