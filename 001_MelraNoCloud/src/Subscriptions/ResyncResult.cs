using System;

namespace MelraNo.Cloud.Subscriptions;

/// <summary>
/// Closed set of outcomes for a resync request: exactly one of Ok, Refused or Failure, so callers
/// can switch over all three.
/// </summary>
public abstract record ResyncResult
{
    /// <summary>
    /// A private constructor keeps every subtype nested here, so no outside code can add a fourth
    /// outcome.
    /// </summary>
    private ResyncResult() { }

    public sealed record Ok(string Outcome, string Detail) : ResyncResult;

    public sealed record Refused(string Code, string Reason) : ResyncResult;

    public sealed record Failure(string Code, string Message) : ResyncResult;

    /// True when the result is a success whose detail starts with
    /// "country_not_supported:", i.e. the server accepted the request but
    /// reported that the user's country is not supported.
    public bool CountryRefused =>
        this is Ok ok && ok.Detail is { } d
        && d.StartsWith("country_not_supported:", StringComparison.Ordinal);
}
