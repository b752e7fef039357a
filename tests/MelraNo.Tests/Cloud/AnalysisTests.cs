/*
 * Drives the analysis API client and the credit balance service against the StandIn server, using
 * one fixed two-player hand and minimal counters. The first test follows a charged analysis from
 * the cost lookup through delivery, the balance update and the recover and acknowledge cycle. The
 * second checks the calls that must not charge and those that must be refused. Each test signs in
 * a new account, so the starting balance is an untouched one whose Total equals its Plafond.
 */
using MelraNo.Cloud.Analysis;
using MelraNo.Cloud.Auth;
using MelraNo.Cloud.Credits;
using MelraNo.Core.Ai;
using MelraNo.Core.Hands;
using MelraNo.Core.Metrics;
using Microsoft.Extensions.DependencyInjection;

namespace MelraNo.Tests.Cloud;

[Collection(StandInCollection.Name)]
public class AnalysisTests(StandIn server)
{
    /// <summary>
    /// A single complete hand. Its hand id is looked for in the prompt below, and joining two
    /// copies of it makes the multiple-hands case.
    /// </summary>
    private const string Hand = """
        PokerStars Hand #254000000001:  Hold'em No Limit (€0.02/€0.05) - 2026/12/01 20:00:00 CET
        Table 'Alpha' 6-max Seat #1 is the button
        Seat 1: Hero (€5.00 in chips)
        Seat 2: Villain (€5.00 in chips)
        Villain: posts small blind €0.02
        Hero: posts big blind €0.05
        *** HOLE CARDS ***
        Dealt to Hero [Ah Kd]
        Villain: raises €0.10 to €0.15
        Hero: calls €0.10
        *** FLOP *** [As 7c 2d]
        Villain: checks
        Hero: bets €0.20
        Villain: folds
        """;

    /// <summary>
    /// One VPIP counter, built as new(1, 1), is enough input for a request. The villain map reuses
    /// the same counters under the name seated in the hand.
    /// </summary>
    private static readonly Dictionary<string, MetricCounter> Hero = new() { ["VPIP"] = new(1, 1) };
    private static readonly Dictionary<string, IReadOnlyDictionary<string, MetricCounter>> Villains = new() { ["Villain"] = Hero };

    [Fact]
    public async Task Analysis_is_charged_to_the_credits_and_recovered_until_acknowledged()
    {
        using var sp = server.Services();
        var auth = await server.SignedInAsync(sp);
        var credits = sp.GetRequiredService<CreditBalanceService>();
        var before = (await credits.GetAsync())!;
        // The Standard depth's cost is read from the server's table by its code, so the test holds
        // for whatever price the server is configured with.
        var cost = (await credits.GetDepthCostsAsync())[AnalysisDepthCodes.ToCode(AnalysisDepth.Standard)];
        Assert.Equal(before.Plafond, before.Total);
        Assert.NotEmpty(await credits.GetPacksAsync());

        var api = sp.GetRequiredService<IAnalysisApiClient>();
        var token = (await auth.GetValidAccessTokenAsync())!;
        HandFormat.TryParse("cash.nlhe.6", out var format);
        // This id, chosen by the caller, is the key that RecoverAsync and AckAsync use afterwards
        // to find the analysis.
        var id = Guid.NewGuid();
        var result = await api.AnalyzeAsync(token, Hand, Hero, Villains, format!, AnalysisDepth.Standard, id);
        var delivered = Assert.IsType<AnalysisApiResult.Delivered>(result);
        Assert.Contains("Hero", delivered.Analysis);
        // The delivered balance is the old total minus the cost; for example, a total of 100 and a
        // cost of 10 give 90. ApplyOutcome then makes the cached Current show the same figure.
        Assert.Equal(before.Total - cost, delivered.Balance);
        credits.ApplyOutcome(result);
        Assert.Equal(delivered.Balance, credits.Current!.Total);

        // Until the analysis is acknowledged, recovery keeps returning it as Delivered, which the
        // policy counts as conclusive. After AckAsync the same id answers AlreadyDelivered, and an
        // id that was never sent answers Unknown.
        Assert.True(AnalysisOutcomePolicy.IsConclusive(await api.RecoverAsync(token, id)));
        Assert.IsType<AnalysisApiResult.Delivered>(await api.RecoverAsync(token, id));
        Assert.True(await api.AckAsync(token, id));
        Assert.IsType<AnalysisApiResult.AlreadyDelivered>(await api.RecoverAsync(token, id));
        Assert.IsType<AnalysisApiResult.Unknown>(await api.RecoverAsync(token, Guid.NewGuid()));
        // The forced fresh read shows that recovering and acknowledging charged nothing beyond the
        // one analysis.
        Assert.Equal(delivered.Balance, (await credits.GetAsync(forceRefresh: true))!.Total);
    }

    [Fact]
    public async Task Prompt_only_costs_nothing_and_a_bad_token_is_unauthorized()
    {
        using var sp = server.Services();
        var auth = await server.SignedInAsync(sp);
        var api = sp.GetRequiredService<IAnalysisApiClient>();
        var token = (await auth.GetValidAccessTokenAsync())!;
        HandFormat.TryParse("cash.nlhe.6", out var format);
        var credits = sp.GetRequiredService<CreditBalanceService>();
        var before = (await credits.GetAsync())!.Total;

        // PromptOnly returns the built prompt, which contains the hand's id, and the forced
        // balance read right after shows it cost nothing.
        var prompt = Assert.IsType<AnalysisApiResult.PromptOnly>(await api.PromptOnlyAsync(token, Hand, Hero, Villains, format!, AnalysisDepth.Standard));
        Assert.Contains("254000000001", prompt.Prompt.Combined);
        Assert.Equal(before, (await credits.GetAsync(forceRefresh: true))!.Total);
        // Two hands joined by a blank line are answered with MultipleHands instead of an analysis.
        Assert.IsType<AnalysisApiResult.MultipleHands>(await api.AnalyzeAsync(token, Hand + "\n\n" + Hand, Hero, Villains, format!, AnalysisDepth.Standard, Guid.NewGuid()));
        Assert.IsType<AnalysisApiResult.Unauthorized>(await api.AnalyzeAsync("not-a-token", Hand, Hero, Villains, format!, AnalysisDepth.Standard, Guid.NewGuid()));
    }
}
