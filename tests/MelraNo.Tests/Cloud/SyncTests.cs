using MelraNo.App.Composition;
using MelraNo.Cloud.Auth;
using MelraNo.Cloud.Sync;
using MelraNo.Core.Hands;
using MelraNo.Core.Metrics;
using MelraNo.Core.Players;
using MelraNo.Data;
using Microsoft.Extensions.DependencyInjection;

namespace MelraNo.Tests.Cloud;

[Collection(StandInCollection.Name)]
public class SyncTests(StandIn server)
{
    /// <summary>
    /// Platform code used both for the hero nickname and for player ids. It matches the code the
    /// parser reports for the sample file.
    /// </summary>
    private const string Stars = "pokerstars.it";
    /// <summary>
    /// PlayerId joins platform and nickname, so the note is written on A and read on B under the
    /// same key.
    /// </summary>
    private static readonly string Villain1 = PlayerId.Of(Stars, "Villain1");

    /// <summary>
    /// Samples are resolved under the test output folder, so they must be copied there with the
    /// build.
    /// </summary>
    private static string Sample(string name) => Path.Combine(AppContext.BaseDirectory, "Parsing", "Samples", name);

    /// <summary>A device as the app joins it (Cloud and Data over its own folder), signed in and its store open on the account.</summary>
    private async Task<ServiceProvider> DeviceAsync(string? email = null)
    {
        // A new directory per call keeps the two devices from sharing a database file.
        var dir = server.NewDataDirectory();
        var sp = server.Services(dir, s => s.AddMelraNoData(dir));
        var auth = sp.GetRequiredService<AuthService>();
        if (email is null) await server.SignedInAsync(sp);
        else Assert.IsType<AuthResult.Success>(await auth.LoginAsync(email, StandIn.Password));
        // The account store is opened by hand on the signed-in user id, so repositories work on
        // that account's file.
        sp.GetRequiredService<AccountStore>().SignIn(auth.Current!.UserId);
        return sp;
    }

    [Fact]
    public async Task Push_then_pull_brings_one_devices_counters_notes_and_bankroll_into_the_others_store_until_it_claims()
    {
        using var a = await DeviceAsync();
        // The nickname is set before importing. Without it the hands have no known hero and are
        // not stored.
        a.GetRequiredService<AppConfig>().SetAccountNickname(Stars, "Hero");
        a.GetRequiredService<ImportCoordinator>().ImportPaths([Sample("HH20240501 Alpha II.txt")]);
        a.GetRequiredService<PlayersRepository>().SetNote(Villain1, "calls too much");
        a.GetRequiredService<BankrollRepository>().AddMovement(new BankrollMovement("", Stars, "deposit", 5000, "EUR", "2026-12-01T10:00:00", null));
        // LoginSyncAsync returns a push result and a pull result. The push reports 2 contexts
        // here.
        var first = await a.GetRequiredService<SyncOrchestrator>().LoginSyncAsync("device-a");
        Assert.Equal(2, Assert.IsType<SyncRunResult.Ok>(first.Push).Contexts); // the opponents' and the hero's context
        Assert.IsType<SyncRunResult.Ok>(first.Pull);

        // B reuses A's email, so both providers end up on the same account.
        using var b = await DeviceAsync(a.GetRequiredService<AuthService>().Current!.Email);
        var second = await b.GetRequiredService<SyncOrchestrator>().LoginSyncAsync("device-b");
        Assert.IsType<SyncRunResult.Ok>(second.Pull);
        // The label is known to parse, hence the `!`. A null format would make the lookups below
        // throw.
        HandFormat.TryParse("cash.nlhe.6", out var format);
        var stats = b.GetRequiredService<StatsRepository>();
        // The counter holds hits first and opportunities second: Villain1 entered the pot once in
        // its two hands, while the hero below entered both.
        Assert.Equal(new MetricCounter(1, 2), stats.OpponentIn(Stars, "Villain1", format!)!.Counters["VPIP"]);
        Assert.Equal(new MetricCounter(2, 2), stats.HeroIn(format!).Counters["VPIP"]);
        Assert.Equal("calls too much", b.GetRequiredService<PlayersRepository>().GetNote(Villain1));
        // Single also checks that exactly one movement arrived. The 5000 cents are the deposit
        // added on A.
        Assert.Equal(5000, Assert.Single(b.GetRequiredService<BankrollRepository>().ListMovements()).AmountCents);

        // Device B claimed the account: device A can no longer push its new counters.
        var more = Path.Combine(Directory.CreateDirectory(server.NewDataDirectory()).FullName, "HH20240502 Alpha II.txt");
        // Replacing the hand-number marker gives the copy new hand ids. Because of that, the
        // import inserts 2 hands instead of skipping them as duplicates.
        File.WriteAllText(more, File.ReadAllText(Sample("HH20240501 Alpha II.txt")).Replace("#2500", "#2600"));
        Assert.Equal(2, a.GetRequiredService<ImportCoordinator>().ImportPaths([more]).HandsInserted);
        var third = await a.GetRequiredService<SyncOrchestrator>().ForceSyncAsync("device-a");
        Assert.IsType<SyncRunResult.DeviceNotActive>(third.Push);
        // The pull stays null, so it is not run once the push is refused.
        Assert.Null(third.Pull);
    }
}
