using System;

namespace MelraNo.Core.Subscriptions;

/// <summary>
/// Whether analyses can be bought as a top-up at all, given the buyer's
/// resolved state and the AI plan they are on. The one place this predicate
/// is written down, so every surface that offers a top-up asks the same question.
/// </summary>
public static class TopUpGate
{
    /// <summary>
    /// Decides top-up eligibility. An unresolved state is Unknown; a trialling app
    /// line is Trial; a missing, mismatched or unpriced AI line is NoAiAddOn; then
    /// cancellation, unpaid lines, an expired line and an unlimited plan each block
    /// the purchase in that order.
    /// </summary>
    public static TopUpEligibility Evaluate(SubscriptionState? state, SubscriptionPlan? aiPlan, DateTime nowUtc)
    {
        // Unknown comes first because nothing below can be read without a resolved state.
        if (state is null)
        {
            return TopUpEligibility.Unknown;
        }

        // The trial check looks only at the app line, so a trialling buyer gets Trial even with a
        // live, paid AI line.
        if (state.App.Status == SubscriptionStatus.Trial)
        {
            return TopUpEligibility.Trial;
        }

        var ai = state.Ai;
        if (ai is null)
        {
            return TopUpEligibility.NoAiAddOn;
        }

        // A plan for another line, or for a different tier code than the buyer holds, counts the
        // same as having no AI line at all.
        if (aiPlan is null || aiPlan.Line != SubscriptionLine.Ai || aiPlan.Code != ai.TierCode)
        {
            return TopUpEligibility.NoAiAddOn;
        }

        if (!aiPlan.PriceMonthCents.HasValue)
        {
            return TopUpEligibility.NoAiAddOn;
        }

        if (ai.Status == SubscriptionStatus.Canceled)
        {
            return TopUpEligibility.Canceled;
        }

        // Either line being past due blocks the purchase, but only after cancellation of the AI
        // line has been ruled out, so Canceled wins when both apply.
        if (ai.Status == SubscriptionStatus.PastDue || state.App.Status == SubscriptionStatus.PastDue)
        {
            return TopUpEligibility.PastDue;
        }

        if (!EntitlementResolver.IsLineAlive(ai, aiPlan, SubscriptionLine.Ai, nowUtc))
        {
            return TopUpEligibility.Expired;
        }

        // Unlimited is checked last, so an unlimited plan that is also past due or expired reports
        // that problem instead.
        if (aiPlan.HasUnlimitedAnalyses)
        {
            return TopUpEligibility.Unlimited;
        }

        return TopUpEligibility.Allowed;
    }
}

/// <summary>
/// The remaining days of an active trial, for the trial banner.
/// </summary>
public static class TrialCountdown
{
    /// <summary>
    /// The whole days left in the trial, rounded up, or null where a countdown does
    /// not apply: no state, no active trial, no end timestamp, or the deadline has
    /// already passed.
    /// </summary>
    public static int? DaysLeft(SubscriptionState? state, DateTime nowUtc)
    {
        // IsTrialActive alone is not trusted to imply an end timestamp, so a missing one still
        // yields null.
        if (state is null || !state.IsTrialActive(nowUtc) || state.TrialEndsAtUtc is not { } trialEndsAtUtc)
        {
            return null;
        }

        var remaining = trialEndsAtUtc - nowUtc;
        if (remaining <= TimeSpan.Zero)
        {
            return null;
        }

        // Rounding up shows a part day as a whole one: 1.2 days left reads as 2, and one minute
        // left reads as 1.
        return (int)Math.Ceiling(remaining.TotalDays);
    }
}
