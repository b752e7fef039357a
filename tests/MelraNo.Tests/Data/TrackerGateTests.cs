/*
 * Checks that imports the program runs by itself, and live table tracking, obey the account's
 * entitlement. An expired trial stores nothing from a watched folder and tracks no table. A paid
 * account stores every hand. A trial import stops at the trial hand cap. SignedInAsync builds and
 * starts the composition and signs in a new trial account with nickname Hero; each test then
 * changes the account on the server. Several waits are fixed delays because the assertions check
 * that something did not happen.
 */
using System.Text;
using MelraNo.App.Composition;
using MelraNo.Cloud.Auth;
using MelraNo.Cloud.Subscriptions;
using MelraNo.Core.Configuration;
using MelraNo.Core.Tracking;
using MelraNo.Core.Privacy;
using MelraNo.Data;
using MelraNo.Tests.Cloud;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Hosting;

namespace MelraNo.Tests.Data;

/// <summary>The tracker paywall and the trial hand cap on the imports the program runs by itself.</summary>
[Collection(StandInCollection.Name)]
public class TrackerGateTests(StandIn server)
{
    private const string Stars = "pokerstars.it";

    private static string Sample => Path.Combine(AppContext.BaseDirectory, "Parsing", "Samples", "HH20240501 Alpha II.txt");

    /// <summary>Cloud and Data (and the UI's host jobs) as the App joins them, started, with a new trial account signed in whose nickname is Hero.</summary>
    private async Task<(ServiceProvider Sp, string UserId, string Dir)> SignedInAsync(bool ui = false)
    {
        var dir = server.NewDataDirectory();
        var sp = server.Services(dir, s =>
        {
            s.AddMelraNoData(dir);
            // The UI host jobs are added only where live table tracking is tested.
            if (ui) s.AddMelraNoUi(AppEnvironment.Development, dir);
        });
        // The services start before sign-in so they are already running when it happens.
        foreach (var service in sp.GetServices<IHostedService>()) await service.StartAsync(default);
        var auth = await server.SignedInAsync(sp);
        sp.GetRequiredService<AppConfig>().SetAccountNickname(Stars, "Hero");
        return (sp, auth.Current!.UserId, dir);
    }

    private static async Task UntilAsync(Func<bool> done)
    {
        // Polls for at most 150 × 100 ms. On timeout it returns silently, and the assertion that
        // follows is what fails.
        for (var i = 0; i < 150 && !done(); i++) await Task.Delay(100);
    }

    /// <summary>The sample's two hands again and again under new hand numbers: more hands than the trial's cap.</summary>
    private static string OverTheCap()
    {
        var sample = File.ReadAllText(Sample);
        var text = new StringBuilder();
        // TrialHands / 2 + 1 copies of the two hands. For example, a cap of 100 gives 51 copies
        // and 102 hands, the TrialHands + 2 the later tests expect when the cap is even.
        for (var i = 0; i < LegalSite.TrialHands / 2 + 1; i++)
            text.Append(sample.Replace("#2500000000", $"#{3000000000 + i * 100}")).Append("\n\n");
        return text.ToString();
    }

    /// <summary>A watched PokerStars folder of the signed-in account.</summary>
    private static string WatchedFolder(ServiceProvider sp, string dir)
    {
        var folder = Directory.CreateDirectory(Path.Combine(dir, "hh")).FullName;
        sp.GetRequiredService<AppConfig>().SetHhFolders([new HhFolder(Stars, folder)]);
        // Reload makes the watcher take up the folder just configured.
        sp.GetRequiredService<HhFolderWatcher>().Reload();
        return folder;
    }

    [Fact]
    public async Task Watched_file_of_an_expired_trial_is_not_stored()
    {
        var (sp, userId, dir) = await SignedInAsync();
        using var _ = sp;
        await server.TrialEndedAsync(userId);
        var folder = WatchedFolder(sp, dir);
        var imported = 0;
        sp.GetRequiredService<HhFolderWatcher>().Imported += (_, _) => imported++;
        var entitlements = sp.GetRequiredService<EntitlementService>();
        // Nothing has asked for the entitlement yet, so it is still unknown.
        Assert.False(entitlements.Current.Known);

        File.Copy(Sample, Path.Combine(folder, Path.GetFileName(Sample)));
        // The watcher asks the entitlement before it imports the file.
        await UntilAsync(() => entitlements.Current.Known);
        // The extra half second gives a wrongly allowed import time to show up before the checks.
        await Task.Delay(500);

        Assert.True(entitlements.Current.TrackerBlocked);
        Assert.Equal(0, imported);
        Assert.Equal(0, sp.GetRequiredService<HandsRepository>().CountHands());
    }

    [Fact]
    public async Task Expired_trial_tracks_no_table_after_the_entitlement_is_dropped_or_the_account_signs_in_again()
    {
        var (sp, userId, dir) = await SignedInAsync(ui: true);
        using var _ = sp;
        var entitlements = sp.GetRequiredService<EntitlementService>();
        var auth = sp.GetRequiredService<AuthService>();
        await UntilAsync(() => entitlements.Current.Known);
        await server.TrialEndedAsync(userId);
        // The forced refresh reads the ended trial at once, so the state is blocked before any
        // table appears.
        Assert.True((await entitlements.GetAsync(forceRefresh: true)).TrackerBlocked);
        var appeared = 0;
        sp.GetRequiredService<LiveTableSet>().TableAppeared += _ => appeared++;
        // A window list with one PokerStars table, written where the live tracker reads it.
        File.WriteAllText(Path.Combine(dir, "table-windows.json"),
            """[{"title":"Alpha II - €0.01/€0.02 EUR No Limit Hold'em","process":"PokerStars.exe","width":1000,"height":700}]""");

        // As a token refresh does: the host reads the entitlement again before it decides.
        entitlements.Invalidate();
        await UntilAsync(() => entitlements.Current.Known);
        await Task.Delay(1500); // one poll of the window file
        // Signed out nothing is read; signed in again, the account's entitlement is read first.
        var email = auth.Current!.Email;
        // After logout the test waits through a poll. It then signs in again and waits for the
        // fresh entitlement and one more poll.
        await auth.LogoutAsync();
        await Task.Delay(1500);
        Assert.IsType<AuthResult.Success>(await auth.LoginAsync(email, StandIn.Password));
        await UntilAsync(() => entitlements.Current.Known);
        await Task.Delay(1500);

        Assert.True(entitlements.Current.TrackerBlocked);
        Assert.Equal(0, appeared);
        Assert.Empty(sp.GetRequiredService<LiveSessionService>().Boxes);
    }

    [Fact]
    public async Task Paid_account_stores_every_hand_of_a_watched_file()
    {
        var (sp, userId, dir) = await SignedInAsync();
        using var _ = sp;
        await server.PaidAsync(userId);
        var written = Path.Combine(dir, "HH20240502 Alpha II.txt");
        File.WriteAllText(written, OverTheCap());

        // The file is written outside the watched folder and then moved in, so the folder only
        // ever holds the finished file.
        File.Move(written, Path.Combine(WatchedFolder(sp, dir), Path.GetFileName(written)));

        var hands = sp.GetRequiredService<HandsRepository>();
        // TrialHands + 2 means no hand was capped for the paid account.
        await UntilAsync(() => hands.CountHands() == LegalSite.TrialHands + 2);
        Assert.Equal(LegalSite.TrialHands + 2, hands.CountHands());
    }

    [Fact]
    public async Task Trial_import_right_after_sign_in_stops_at_the_cap()
    {
        var (sp, _, dir) = await SignedInAsync();
        using var _ = sp;
        // The file is not in a watched folder, so only the explicit import below reads it.
        var path = Path.Combine(Directory.CreateDirectory(dir).FullName, "HH20240502 Alpha II.txt");
        File.WriteAllText(path, OverTheCap());

        var report = sp.GetRequiredService<ImportCoordinator>().ImportPaths([path]);

        // The trial stores exactly TrialHands hands and reports the remaining 2 as capped.
        Assert.Equal((LegalSite.TrialHands, 2), (report.HandsInserted, report.HandsCapped));
        Assert.Equal(LegalSite.TrialHands, sp.GetRequiredService<HandsRepository>().CountHands());
    }
}
