namespace MelraNo.Core.Subscriptions;

/// <summary>
/// Turns the account status and the per-line subscription statuses into an
/// <see cref="Entitlement"/>. An active line holds until it expires. A canceled line holds
/// until its paid-through date. A past-due line is closed.
/// </summary>
public static class EntitlementResolver
{
    /// <summary>
    /// An inactive account is paywalled. A running trial grants both lines, capped by the app
    /// plan's hand cap, and a trial that has ended is paywalled. Otherwise a live app line opens
    /// the Tracker, and a live AI line also opens the AI line with the plan's stake ceiling.
    /// </summary>
    public static Entitlement Resolve(
        AccountStatus accountStatus,
        SubscriptionState state,
        SubscriptionPlan? appPlan,
        SubscriptionPlan? aiPlan,
        DateTime nowUtc)
    {
        // The account status is checked before anything else, so an inactive account is paywalled
        // even during a trial or with a paid line.
        if (accountStatus != AccountStatus.Active)
        {
            return Entitlement.Paywalled;
        }
        // A trial is decided before any plan check, so a trial needs no priced plan. A trial with
        // no end date is paywalled. A trial carries no stake ceiling.
        if (state.App.Status == SubscriptionStatus.Trial)
        {
            return state.TrialEndsAtUtc is { } end && nowUtc < end
                ? new Entitlement(true, true, null, appPlan?.HandCap)
                : Entitlement.Paywalled;
        }
        // The AI line is only considered once the app line is alive, which keeps the AI line from
        // opening without the Tracker.
        if (!LineAlive(state.App, appPlan, SubscriptionLine.App, nowUtc))
        {
            return Entitlement.Paywalled;
        }
        // Only a real (plan, state) pair unlocks the line. An AI plan without a monthly price
        // keeps the line shut.
        if (state.Ai is { } ai
            && aiPlan is { PriceMonthCents: not null } offered
            && LineAlive(ai, offered, SubscriptionLine.Ai, nowUtc))
        {
            return new Entitlement(true, true, offered.StakeCeilingCents);
        }
        return new Entitlement(true, false, null);
    }

    /// <summary>
    /// Whether a line is in force under the given plan. The plan must be priced and must belong
    /// to the expected line.
    /// </summary>
    public static bool IsLineAlive(LineSubscription line, SubscriptionPlan plan, SubscriptionLine expected, DateTime nowUtc) =>
        LineAlive(line, plan, expected, nowUtc);

    private static bool LineAlive(LineSubscription line, SubscriptionPlan? plan, SubscriptionLine expected, DateTime nowUtc)
    {
        // A null plan, an unpriced plan or a plan for the other line never counts as alive,
        // whatever the status says.
        if (plan is not { Line: var carried, PriceMonthCents: not null } || carried != expected)
        {
            return false;
        }
        // Any status not listed here, including Trial, counts as not alive.
        return line.Status switch
        {
            SubscriptionStatus.Active => Alive(line.ExpiresAtUtc, nowUtc, whenNoDate: true),
            SubscriptionStatus.PastDue => false,
            SubscriptionStatus.Canceled => Alive(line.ExpiresAtUtc, nowUtc, whenNoDate: false),
            _ => false
        };
    }

    /// <summary>
    /// The expiry is exclusive: at the exact expiry instant the line is closed. Without a date, an
    /// Active line stays open and a Canceled line is closed.
    /// </summary>
    private static bool Alive(DateTime? expiresAtUtc, DateTime nowUtc, bool whenNoDate) =>
        expiresAtUtc is { } date ? nowUtc < date : whenNoDate;
}
