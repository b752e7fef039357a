namespace MelraNo.Cloud.Subscriptions;

/// <summary>
/// Error codes emitted by the billing-profile endpoints.
/// </summary>
public static class BillingProfileCodes
{
    /// <summary>
    /// Billing profile does not exist for the account.
    /// </summary>
    public const string ProfileRequired = "billing_profile_required";

    /// <summary>
    /// Profile lacks the country and fiscal code needed before the request can succeed.
    /// </summary>
    public const string FiscalCodeRequired = "fiscal_code_required";

    /// <summary>
    /// The fiscal code was rejected as invalid.
    /// </summary>
    public const string FiscalCodeInvalid = "fiscal_code_invalid";

    /// <summary>
    /// A required name was left blank.
    /// </summary>
    public const string NameRequired = "name_required";

    /// <summary>
    /// Single classification point for "the server is saying the caller must supply
    /// profile-level fields". `FiscalCodeRequired` and `ProfileRequired` both take the user
    /// to the same form, so call sites ask this one helper instead of repeating the pair check.
    /// </summary>
    public static bool AsksForProfile(string code) =>
        code == ProfileRequired || code == FiscalCodeRequired;
}

/// <summary>
/// Discriminated result of a billing profile request.
/// </summary>
public abstract record BillingProfileResult
{
    /// <summary>
    /// Only the nested Ok, Refused and Failure records can call this private constructor, so no
    /// type outside this record can derive from it. The set of profile outcomes therefore stays
    /// closed at three, and a switch that handles each of them handles every result. A new outcome
    /// has to be added here as another nested record, which also makes it visible to every switch
    /// over this type.
    /// </summary>
    private BillingProfileResult() { }

    /// <summary>
    /// Server returned the current profile. `FiscalCodeMasked` carries the fiscal code in
    /// masked form only.
    /// </summary>
    public sealed record Ok(
        string Country,
        string FiscalCodeMasked,
        string? FirstName = null,
        string? LastName = null) : BillingProfileResult;

    /// <summary>
    /// Refusal reported by the server. `Code` is safe to switch on.
    /// </summary>
    public sealed record Refused(string Code, string Reason) : BillingProfileResult;

    /// <summary>
    /// Transport-level failure.
    /// </summary>
    public sealed record Failure(string Code, string Message) : BillingProfileResult;
}
