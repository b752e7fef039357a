/*
 * Models each outcome of an analysis request as one closed set of nested records, so callers
 * branch on the record type and read only the data that case carries. The delivered case bundles
 * the analysis text with the charge, the balance and the prompt.
 */
namespace MelraNo.Cloud.Analysis;

public abstract record AnalysisApiResult
{
    /// <summary>
    /// Because the constructor is private, only records nested here can derive, so no outside type
    /// can add an outcome that a switch over these cases would miss.
    /// </summary>
    private AnalysisApiResult()
    {
    }

    /// <summary>
    /// The last three values default to null, so they can be left out while the charge, balance and
    /// prompt are still given.
    /// </summary>
    public sealed record Delivered(
        string Analysis, string HandId, string StakeLevel,
        string Band, string Depth, string Model,
        long Charged, long Balance, AnalysisApiPrompt Prompt,
        long? Plafond = null, long? Topup = null, DateTime? PeriodEndUtc = null)
        : AnalysisApiResult;

    public sealed record InvalidHand : AnalysisApiResult;

    public sealed record MultipleHands(int Count) : AnalysisApiResult;

    public sealed record NoHeroDecision : AnalysisApiResult;

    public sealed record InsufficientCredits(long Required, long Balance) : AnalysisApiResult;

    public sealed record TrialMicroLimit(long Balance) : AnalysisApiResult;

    public sealed record FairUseLimit(long Balance) : AnalysisApiResult;

    public sealed record Rejected(long Balance) : AnalysisApiResult;

    public sealed record Unavailable(long Balance) : AnalysisApiResult;

    public sealed record OverStakeCeiling(string StakeLevel) : AnalysisApiResult;

    public sealed record SubscriptionRequired : AnalysisApiResult;

    public sealed record AiSubscriptionRequired : AnalysisApiResult;

    public sealed record Unauthorized : AnalysisApiResult;

    public sealed record ServiceDown : AnalysisApiResult;

    public sealed record Disabled : AnalysisApiResult;

    public sealed record InProgress : AnalysisApiResult;

    public sealed record AlreadyDelivered : AnalysisApiResult;

    public sealed record Unknown : AnalysisApiResult;

    /// <summary>
    /// Carries the prompt with no analysis text, unlike Delivered, which carries both.
    /// </summary>
    public sealed record PromptOnly(AnalysisApiPrompt Prompt) : AnalysisApiResult;

    public sealed record Failure(string Code, string Message) : AnalysisApiResult;
}
