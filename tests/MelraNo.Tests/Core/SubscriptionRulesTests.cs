/*
 * Unit tests for the pure subscription rules against a fixed UTC instant. The rules covered are
 * entitlement resolution, the top-up gate, the withdrawal window, refunds by credits, the fiscal
 * code check and the plan pitch. State builds a subscription state with an app line, an optional
 * AI line and an optional trial end. Both lines are monthly and run until ten days after Now.
 */
using MelraNo.Core.Subscriptions;

namespace MelraNo.Tests.Core;

public class SubscriptionRulesTests
{
    /// <summary>
    /// Every time rule here is compared with this fixed value, not with the clock, so the results
    /// never change.
    /// </summary>
    private static readonly DateTime Now = new(2026, 12, 14, 12, 0, 0, DateTimeKind.Utc);
    /// <summary>
    /// The last price-like value, 1500, comes back as the last field of the open trial entitlement.
    /// </summary>
    private static readonly SubscriptionPlan App = new("app", SubscriptionLine.App, "App", null, null, 990, 9900, 0, 1500, null);
    /// <summary>
    /// The 1000 here comes back as AiStakeCeilingCents when both lines are live.
    /// </summary>
    private static readonly SubscriptionPlan Ai = new("ia_nl10", SubscriptionLine.Ai, "Oro", 1000, 3000, 1000, null, 1, null, "gold");

    /// <summary>
    /// A null ai leaves out the AI line entirely, which TopUpGate reports as NoAiAddOn.
    /// </summary>
    private static SubscriptionState State(SubscriptionStatus app, SubscriptionStatus? ai = null, DateTime? trialEnd = null) =>
        new(new LineSubscription("app", app, BillingPeriod.Monthly, Now.AddDays(10)),
            ai is { } s ? new LineSubscription("ia_nl10", s, BillingPeriod.Monthly, Now.AddDays(10)) : null, trialEnd);

    [Fact]
    public void Entitlement_opens_trial_until_its_end_then_paywalls()
    {
        var open = EntitlementResolver.Resolve(AccountStatus.Active, State(SubscriptionStatus.Trial, trialEnd: Now.AddDays(3)), App, null, Now);
        Assert.Equal(new Entitlement(true, true, null, 1500), open);
        // A trial ending exactly at Now is already paywalled, so the end instant is exclusive.
        // Assert.Same shows the resolver returns the shared Paywalled instance.
        Assert.Same(Entitlement.Paywalled, EntitlementResolver.Resolve(AccountStatus.Active, State(SubscriptionStatus.Trial, trialEnd: Now), App, null, Now));
        // A suspended account is paywalled even when its app line is active.
        Assert.Same(Entitlement.Paywalled, EntitlementResolver.Resolve(AccountStatus.Suspended, State(SubscriptionStatus.Active), App, null, Now));
    }

    [Fact]
    public void Entitlement_opens_ai_only_over_a_live_app_line()
    {
        var both = EntitlementResolver.Resolve(AccountStatus.Active, State(SubscriptionStatus.Active, SubscriptionStatus.Active), App, Ai, Now);
        Assert.Equal(AiAccessGap.None, both.AiGap);
        Assert.Equal(1000, both.AiStakeCeilingCents);
        // A past-due app line reports the gap on App, even though the AI line is active.
        var pastDue = EntitlementResolver.Resolve(AccountStatus.Active, State(SubscriptionStatus.PastDue, SubscriptionStatus.Active), App, Ai, Now);
        Assert.Equal(AiAccessGap.App, pastDue.AiGap);
        var appOnly = EntitlementResolver.Resolve(AccountStatus.Active, State(SubscriptionStatus.Active), App, Ai, Now);
        // A live app line without any AI line reports the gap on Ai.
        Assert.Equal(AiAccessGap.Ai, appOnly.AiGap);
    }

    [Fact]
    public void TopUp_is_refused_in_trial_and_without_ai_and_allowed_on_a_live_ai_line()
    {
        // This state has no AI line yet reports Trial, so the trial check comes before the missing
        // add-on check.
        Assert.Equal(TopUpEligibility.Trial, TopUpGate.Evaluate(State(SubscriptionStatus.Trial, trialEnd: Now.AddDays(1)), Ai, Now));
        Assert.Equal(TopUpEligibility.NoAiAddOn, TopUpGate.Evaluate(State(SubscriptionStatus.Active), Ai, Now));
        Assert.Equal(TopUpEligibility.Canceled, TopUpGate.Evaluate(State(SubscriptionStatus.Active, SubscriptionStatus.Canceled), Ai, Now));
        Assert.Equal(TopUpEligibility.Allowed, TopUpGate.Evaluate(State(SubscriptionStatus.Active, SubscriptionStatus.Active), Ai, Now));
    }

    [Fact]
    public void Withdrawal_window_skips_weekends_and_closes_after_the_margin_day()
    {
        // Concluded on Thursday 2026-12-03: day 14 is Thursday 17th, one working day of margin gives Friday 18th.
        var concluded = new DateTime(2026, 12, 3, 10, 0, 0, DateTimeKind.Utc);
        Assert.Equal(new DateOnly(2026, 12, 18), WithdrawalWindow.LastDay(concluded));
        // The window is still open at 23:00 UTC on the last day and closed at 01:00 UTC the next
        // day.
        Assert.True(WithdrawalWindow.IsOpen(concluded, new DateTime(2026, 12, 18, 23, 0, 0, DateTimeKind.Utc)));
        Assert.False(WithdrawalWindow.IsOpen(concluded, new DateTime(2026, 12, 19, 1, 0, 0, DateTimeKind.Utc)));
        // Concluded on Monday 2026-12-07: day 14 is Monday 21st, margin Tuesday 22nd.
        Assert.Equal(new DateOnly(2026, 12, 22), WithdrawalWindow.LastDay(new DateTime(2026, 12, 7, 10, 0, 0, DateTimeKind.Utc)));
    }

    [Fact]
    public void Refund_by_credits_repays_the_unused_share_and_clamps_usage()
    {
        // The refund is 1000 × 120 / 300 = 400 cents, so the last argument is the share paid back.
        var line = WithdrawalRefund.ByCredits("pack", 1000, 300, 120);
        Assert.Equal(400, line.RefundCents);
        // A negative share of -5 is clamped to 0 and refunds 0.
        Assert.Equal(0, WithdrawalRefund.ByCredits("pack", 1000, 300, -5).RefundCents);
        // Zero total credits is rejected instead of dividing by zero.
        Assert.Throws<ArgumentOutOfRangeException>(() => WithdrawalRefund.ByCredits("pack", 1000, 0, 0));
    }

    [Fact]
    public void Fiscal_code_checks_its_control_character()
    {
        Assert.True(FiscalCode.IsValid("RSSMRA85T10A562S"));
        // The two codes differ only in their last character, so a wrong control character alone
        // makes the check fail.
        Assert.False(FiscalCode.IsValid("RSSMRA85T10A562T"));
        // Normalize trims the spaces and upper-cases the code.
        Assert.Equal("RSSMRA85T10A562S", FiscalCode.Normalize(" rssmra85t10a562s "));
    }

    [Fact]
    public void Plan_pitch_anchors_an_ai_price_to_its_stake()
    {
        // The copy has no stake ceiling and a monthly price of 2000, and the pitch still reports
        // level "NL20". An app plan gets no anchor at all.
        var plan = Ai with { StakeCeilingCents = null, PriceMonthCents = 2000 };
        var anchor = PlanPitch.BuyIn(plan);
        Assert.NotNull(anchor);
        Assert.Equal("NL20", anchor!.Level);
        Assert.Null(PlanPitch.BuyIn(App));
        Assert.Null(PlanPitch.PerDay(59));
    }
}
