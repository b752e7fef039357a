/*
 * Exercises the billing, entitlement and credit services against the StandIn server: the trial
 * state of a new account, the billing profile required before checkout, plan changes on a paid
 * account, pack top-ups and referral codes. Paid state is set with PaidAsync after sign-in and
 * then read back through EntitlementService. One test puts a Relay between the services and the
 * server so the server can be made unreachable partway through.
 */
using MelraNo.App.Composition;
using MelraNo.Cloud.Credits;
using MelraNo.Cloud.Subscriptions;
using MelraNo.Core.Configuration;
using MelraNo.Core.Links;
using MelraNo.Core.Subscriptions;
using Microsoft.Extensions.DependencyInjection;

namespace MelraNo.Tests.Cloud;

[Collection(StandInCollection.Name)]
public class BillingTests(StandIn server)
{
    /// <summary>
    /// A complete profile; a broken one is derived from it with a blank fiscal code.
    /// </summary>
    private static readonly BillingProfileInput Profile = new("Mario", "Rossi", "IT", "RSSMRA85T10A562S");

    [Fact]
    public async Task A_new_account_is_in_trial_and_checkout_takes_no_payment()
    {
        using var sp = server.Services();
        await server.SignedInAsync(sp);
        var entitlement = sp.GetRequiredService<EntitlementService>();
        var billing = sp.GetRequiredService<BillingService>();

        var snapshot = await entitlement.GetAsync();
        // A new account's entitlement is known and has the tracker on, no AI access gap, Trial
        // status, and the ia_nl5 AI plan on offer.
        Assert.True(snapshot.Known && snapshot.Entitlement.TrackerEnabled);
        Assert.Equal(AiAccessGap.None, snapshot.AiGap);
        Assert.Equal(SubscriptionStatus.Trial, snapshot.State!.App.Status);
        Assert.Contains(snapshot.Purchasable(SubscriptionLine.Ai), p => p.Code == "ia_nl5");

        // Checkout without a saved profile is refused with billing_profile_required, and saving a
        // profile without a fiscal code is refused with fiscal_code_required.
        Assert.Equal("billing_profile_required", Assert.IsType<CheckoutResult.Refused>(await billing.StartCheckoutAsync("subscription", "app", "monthly", "IT")).Code);
        Assert.Equal("fiscal_code_required", Assert.IsType<BillingProfileResult.Refused>(await billing.SaveProfileAsync(Profile with { FiscalCode = "" })).Code);
        // The masked fiscal code sent back still starts with the code's first three letters.
        Assert.StartsWith("RSS", Assert.IsType<BillingProfileResult.Ok>(await billing.SaveProfileAsync(Profile)).FiscalCodeMasked);

        // Checkout for the app line with the ia_nl5 add-on gives a page URL that the external-link
        // policy accepts. Since nothing is paid, a resync reports no_payment and the status stays
        // Trial.
        var page = Assert.IsType<CheckoutResult.Ok>(await billing.StartCheckoutAsync("subscription", "app", "monthly", "IT", "ia_nl5")).Url;
        Assert.True(ExternalLinkPolicy.Allows(page));
        Assert.Equal("no_payment", Assert.IsType<ResyncResult.Ok>(await billing.ResyncAsync()).Outcome);
        Assert.Equal(SubscriptionStatus.Trial, (await entitlement.RefreshStateAsync()).State!.App.Status);

        // With no payment made, a card update is refused with no_customer, the summary shows no
        // subscription, and there are no receipts, though the saved profile counts as complete.
        Assert.Equal("no_customer", Assert.IsType<CheckoutResult.Refused>(await billing.StartCardUpdateAsync()).Code);
        var summary = Assert.IsType<BillingSummaryResult.Ok>(await billing.GetSummaryAsync()).Summary;
        Assert.False(summary.HasSubscription);
        Assert.True(summary.Profile!.Complete);
        Assert.Empty(Assert.IsType<ReceiptsResult.Ok>(await billing.GetReceiptsAsync()).Receipts);
    }

    [Fact]
    public async Task An_entitlement_read_while_the_server_is_unreachable_is_asked_again_once_it_answers()
    {
        // The provider is built by hand so the services reach the server through the relay, whose
        // Cut flag can drop their connections.
        using var relay = new Relay(server.Url);
        using var sp = new ServiceCollection().AddMelraNoCloud(AppEnvironment.Development, relay.Url, server.NewDataDirectory()).BuildServiceProvider();
        await server.SignedInAsync(sp);
        var entitlement = sp.GetRequiredService<EntitlementService>();

        // While cut, the read is not Known. After reconnecting, the next plain read is Known
        // again, so the unknown result was not kept as the answer.
        relay.Cut = true;
        Assert.False((await entitlement.GetAsync()).Known);
        relay.Cut = false;
        Assert.True((await entitlement.GetAsync()).Known);
    }

    [Fact]
    public async Task A_paid_account_previews_confirms_schedules_cancels_and_reactivates()
    {
        using var sp = server.Services();
        var auth = await server.SignedInAsync(sp);
        // The test route marks the account paid with ia_nl5, which entitlement then reads as AI
        // enabled.
        await server.PaidAsync(auth.Current!.UserId, "ia_nl5");
        var billing = sp.GetRequiredService<BillingService>();
        Assert.True((await sp.GetRequiredService<EntitlementService>().GetAsync()).Entitlement.AiEnabled);
        await billing.SaveProfileAsync(Profile);

        // Moving up from ia_nl5 to ia_nl10 previews as immediate, with a consent text and a quote
        // id. Confirming that quote answers requires_action, and confirming it a second time is
        // refused as quote_consumed.
        var quote = Assert.IsType<ChangePlanPreviewResult.Ok>(await billing.PreviewChangePlanAsync("ia_nl10"));
        Assert.Equal("immediate", quote.Mode);
        Assert.False(string.IsNullOrEmpty(quote.ConsentText));
        Assert.Equal("requires_action", Assert.IsType<ChangePlanConfirmResult.Ok>(await billing.ConfirmChangePlanAsync(quote.QuoteId!)).Outcome);
        Assert.Equal("quote_consumed", Assert.IsType<ChangePlanConfirmResult.Refused>(await billing.ConfirmChangePlanAsync(quote.QuoteId!)).Code);
        // Moving down to ia_nl2 previews as scheduled rather than immediate.
        Assert.Equal("scheduled", Assert.IsType<ChangePlanPreviewResult.Ok>(await billing.PreviewChangePlanAsync("ia_nl2")).Mode);

        // The scheduled change appears as the summary's pending change. Cancelling it works once,
        // and a second cancel finds no_pending_change.
        Assert.Equal("scheduled", Assert.IsType<ChangePlanResult.Ok>(await billing.ChangePlanAsync("ia_nl2")).Mode);
        Assert.Equal("ia_nl2", Assert.IsType<BillingSummaryResult.Ok>(await billing.GetSummaryAsync()).Summary.PendingChange!.Tier);
        Assert.Equal("canceled", Assert.IsType<ChangePlanResult.Ok>(await billing.CancelPendingChangeAsync()).Mode);
        Assert.Equal("no_pending_change", Assert.IsType<ChangePlanResult.Refused>(await billing.CancelPendingChangeAsync()).Code);

        // Cancelling the subscription gives an end time and marks the summary as canceling, and
        // reactivation undoes this. A card update now opens a page, unlike the no_customer refusal
        // on a trial account.
        Assert.NotNull(Assert.IsType<CancelSubscriptionResult.Ok>(await billing.CancelSubscriptionAsync()).EndsAtUtc);
        Assert.True(Assert.IsType<BillingSummaryResult.Ok>(await billing.GetSummaryAsync()).Summary.Canceling);
        Assert.IsType<ReactivateSubscriptionResult.Ok>(await billing.ReactivateSubscriptionAsync());
        Assert.IsType<CheckoutResult.Ok>(await billing.StartCardUpdateAsync());
    }

    [Fact]
    public async Task A_pack_top_up_opens_a_page_at_the_pack_price_and_adds_no_credits()
    {
        using var sp = server.Services();
        var auth = await server.SignedInAsync(sp);
        await server.PaidAsync(auth.Current!.UserId, "ia_nl5");
        var (billing, credits) = (sp.GetRequiredService<BillingService>(), sp.GetRequiredService<CreditBalanceService>());
        await billing.SaveProfileAsync(Profile);
        // The balance is read fresh before and after the checkout, so a cached value cannot hide a
        // change.
        var pack = (await credits.GetPacksAsync())[0];
        var before = (await credits.GetAsync(forceRefresh: true))!.Total;

        var page = Assert.IsType<CheckoutResult.Ok>(await billing.StartCheckoutAsync("topup", pack.Code, null, "IT")).Url;
        // The page shows the pack price converted from cents to euros with two decimals, e.g. 499
        // cents as 4.99 EUR, and opening it adds no credits.
        Assert.Contains($"{pack.PriceCents / 100m:0.00} EUR", await new HttpClient().GetStringAsync(page));
        Assert.Equal(before, (await credits.GetAsync(forceRefresh: true))!.Total);
    }

    [Fact]
    public async Task Referral_code_resolves_once_and_a_bad_token_is_unauthorized()
    {
        string code;
        using (var owner = server.Services())
        {
            await server.SignedInAsync(owner);
            code = await StandIn.ReferralCodeAsync(owner);
            // A refused code is an outcome the page does not name, shown as an unknown code; not a failure.
            Assert.Equal("self_code", Assert.IsType<ReferralCodeResult.Ok>(await owner.GetRequiredService<BillingService>().ResolveReferralCodeAsync(code)).Outcome);
        }
        using var sp = server.Services();
        await server.SignedInAsync(sp);
        var billing = sp.GetRequiredService<BillingService>();
        // For another account, an unknown code answers unknown_code, the owner's code resolves
        // once and then answers already_resolved, and the entitlement gains a pending discount.
        Assert.Equal("unknown_code", Assert.IsType<ReferralCodeResult.Ok>(await billing.ResolveReferralCodeAsync("NO-SUCH-CODE")).Outcome);
        Assert.Equal("resolved", Assert.IsType<ReferralCodeResult.Ok>(await billing.ResolveReferralCodeAsync(code)).Outcome);
        Assert.Equal("already_resolved", Assert.IsType<ReferralCodeResult.Ok>(await billing.ResolveReferralCodeAsync(code)).Outcome);
        Assert.NotNull((await sp.GetRequiredService<EntitlementService>().GetAsync(forceRefresh: true)).PendingDiscount);

        var client = sp.GetRequiredService<ISubscriptionClient>();
        // Called directly with a bad token, the subscription client returns a Failure with code
        // unauthorized instead of a plans list.
        Assert.Equal("unauthorized", Assert.IsType<PlansResult.Failure>(await client.GetPlansAsync("not-a-token")).Code);
    }
}
