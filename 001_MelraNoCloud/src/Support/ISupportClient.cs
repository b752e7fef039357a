namespace MelraNo.Cloud.Support;

/// <summary>
/// What the user is writing, as the server's <c>/support/message</c> request wants it.
///
/// There is deliberately no email field here.
/// </summary>
public sealed record SupportDraft(
    string Subject,
    string Message,
    string? Category,
    string ClientVersion,
    string? Environment,
    string? Os,
    string? Locale,
    string? LogExcerpt);

/// <summary>
/// Outcome of a send. A closed set, so the screen can render each distinctly — in particular a
/// rate limit is <i>not</i> a failure, so it is its own case with what it needs to phrase a calm message.
/// </summary>
public abstract record SupportSendResult
{
    /// <summary>
    /// The private constructor means only the nested records can derive, which keeps the set of
    /// outcomes closed.
    /// </summary>
    private SupportSendResult() { }

    /// <summary>
    /// Accepted for delivery.
    /// </summary>
    public sealed record Accepted(int Used24h, int Cap, bool ConfirmationSent = true) : SupportSendResult;

    /// <param name="Reason"><see cref="ReasonAccount"/> is the account's own daily budget;
    /// <see cref="ReasonGlobal"/> is a service-wide limit.</param>
    public sealed record RateLimited(int Used24h, int Cap,
        string Reason = RateLimited.ReasonAccount) : SupportSendResult
    {
        /// <summary>
        /// The client compares these values with the server's reason string, so they have to match
        /// it exactly.
        /// </summary>
        public const string ReasonAccount = "account";
        public const string ReasonGlobal = "global";
    }

    /// <summary>
    /// Code is a short machine key such as "network" or "http_503"; Message is the Italian text
    /// shown to the user.
    /// </summary>
    public sealed record Failure(string Code, string Message) : SupportSendResult;
}

public partial interface ISupportClient
{
    Task<SupportSendResult> SendAsync(SupportDraft draft, string accessToken, CancellationToken ct = default);
}

/// <summary>Always a clean <c>Failure</c>.</summary>
public sealed class UnavailableSupportClient : ISupportClient
{
    /// <summary>
    /// Always completes synchronously with an "unavailable" failure and never uses the draft, the
    /// token or the cancellation token.
    /// </summary>
    public Task<SupportSendResult> SendAsync(SupportDraft draft, string accessToken, CancellationToken ct = default)
        => Task.FromResult<SupportSendResult>(
            new SupportSendResult.Failure("unavailable", "Il servizio di assistenza non e' configurato in questo ambiente."));
}
