/*
 * Tests the data layer in one temporary directory per test: import, skipping hands on a repeated
 * auto-import, filtering hands by hero, the folder watcher, the stats rebuild, and the bankroll
 * overview. Compose records every provider so Dispose can dispose them before deleting the
 * directory. Open also signs the store in under an id numbered by the provider count, so each call
 * gets its own account file.
 */
using MelraNo.App.Composition;
using MelraNo.Core.Hands;
using MelraNo.Core.Players;
using MelraNo.Data;
using MelraNo.Tests.Cloud;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Hosting;

namespace MelraNo.Tests.Data;

[Collection(StandInCollection.Name)]
public sealed class DataJobsTests(StandIn server) : IDisposable
{
    private const string Stars = "pokerstars.it";
    /// <summary>
    /// xUnit creates a new instance for each test, so each test gets its own folder.
    /// </summary>
    private readonly string _dir = Directory.CreateTempSubdirectory("melrano-data-").FullName;
    private readonly List<ServiceProvider> _providers = [];

    private static string Sample => Path.Combine(AppContext.BaseDirectory, "Parsing", "Samples", "HH20240501 Alpha II.txt");

    /// <summary>The Data part over Cloud as the App joins them.</summary>
    private ServiceProvider Compose()
    {
        var sp = server.Services(_dir, s => s.AddMelraNoData(_dir));
        _providers.Add(sp);
        return sp;
    }

    /// <summary>The composition signed in to a fresh account file.</summary>
    private ServiceProvider Open(string? nickname = "Hero")
    {
        var sp = Compose();
        // The first Open gives "user-1", the file name the import test checks.
        sp.GetRequiredService<AccountStore>().SignIn("user-" + _providers.Count);
        // A null nickname leaves the hero unknown for the platform.
        if (nickname is not null) sp.GetRequiredService<AppConfig>().SetAccountNickname(Stars, nickname);
        return sp;
    }

    private static ImportRunReport Import(ServiceProvider sp) => sp.GetRequiredService<ImportCoordinator>().ImportPaths([Sample]);

    private string HhFolder(ServiceProvider sp)
    {
        // CreateDirectory returns the folder without error if it already exists.
        var folder = Directory.CreateDirectory(Path.Combine(_dir, "hh")).FullName;
        sp.GetRequiredService<AppConfig>().SetHhFolders([new HhFolder(Stars, folder)]);
        return folder;
    }

    [Fact]
    public void Imported_file_reads_back_once()
    {
        var sp = Open();
        var first = Import(sp);
        // The same sample is copied into the configured folder, so AutoImport finds a file whose
        // hands are already stored.
        File.Copy(Sample, Path.Combine(HhFolder(sp), "HH20240501 Alpha II.txt"));
        var again = sp.GetRequiredService<ImportCoordinator>().AutoImport(Stars);

        // The first run inserts 2 hands. The second processes 1 file, inserts 0 and skips the same
        // 2.
        Assert.Equal((2, 0, 1), (first.HandsInserted, again.HandsInserted, again.FilesProcessed));
        Assert.Equal(2, again.HandsSkipped);
        Assert.True(File.Exists(AccountStore.PathFor(_dir, "user-1")));
        var hands = sp.GetRequiredService<HandsRepository>();
        Assert.Equal(2, hands.CountHands());
        // Ordering the combos keeps the check independent of storage order.
        Assert.Equal(["88", "AKo"], hands.ListHeroHands().Select(h => h.Combo).Order());
        var results = hands.ListHeroResults();
        Assert.All(results, r => Assert.Equal(Stars, r.Platform));
        // 50 cents is the hero's 43 from the first sample hand plus 7 from the second.
        Assert.Equal(50, results.Sum(r => r.NetCents));
        Assert.Contains(sp.GetRequiredService<PlayersRepository>().ListOpponentFormats(), o => o.Nickname == "Villain1");
    }

    [Theory]
    [InlineData("Someone", 2, 0)]
    [InlineData(null, 0, 2)]
    public void Hands_of_another_or_unknown_hero_are_not_stored(string? nickname, int otherPlayer, int awaiting)
    {
        // "Someone" makes both hands belong to another player. A null nickname leaves both
        // awaiting a nickname.
        var sp = Open(nickname: nickname);
        var report = Import(sp);

        Assert.Equal((0, otherPlayer, awaiting), (report.HandsInserted, report.HandsOtherPlayer, report.HandsAwaitingNickname));
        Assert.Equal(0, sp.GetRequiredService<HandsRepository>().CountHands());
    }

    [Fact]
    public async Task Watcher_imports_a_file_written_into_a_watched_folder()
    {
        var sp = Compose();
        foreach (var service in sp.GetServices<IHostedService>()) await service.StartAsync(default);
        await server.SignedInAsync(sp);
        sp.GetRequiredService<AppConfig>().SetAccountNickname(Stars, "Hero");
        var folder = HhFolder(sp);
        var watcher = sp.GetRequiredService<HhFolderWatcher>();
        // Reload is called after the folders are set, so the watcher picks them up. One folder is
        // configured and one is watched.
        watcher.Reload();
        Assert.Equal((1, 1), (watcher.Configured, watcher.Watched));

        File.Copy(Sample, Path.Combine(folder, Path.GetFileName(Sample)));

        var hands = sp.GetRequiredService<HandsRepository>();
        // The import runs in the background, so the test polls up to 100 times every 100 ms.
        for (var i = 0; i < 100 && hands.CountHands() < 2; i++) await Task.Delay(100);
        Assert.Equal(2, hands.CountHands());
    }

    [Fact]
    public async Task Stats_rebuild_recounts_pending_hands()
    {
        var sp = Open();
        Import(sp);
        var db = sp.GetRequiredService<PokerDatabase>();
        using (var cmd = db.Connection.CreateCommand())
        {
            // Clearing the counters and setting stats_gen to NULL on every hand leaves both hands
            // pending a recount.
            cmd.CommandText = "DELETE FROM hero_format_counters; DELETE FROM opponent_format_counters; UPDATE hands SET stats_gen = NULL";
            cmd.ExecuteNonQuery();
        }
        var status = sp.GetRequiredService<StatsRebuildStatus>();
        var seen = new List<bool>();
        // Each Changed event records the InProgress value at that moment.
        status.Changed += () => seen.Add(status.InProgress);

        await sp.GetRequiredService<StatsRebuildRunner>().RunAsync();

        // Exactly two changes are expected: true at the start of the run and false at its end.
        Assert.Equal([true, false], seen);
        Assert.Equal(0, sp.GetRequiredService<StatsRebuilder>().Pending());
        HandFormat.TryParse("cash.nlhe.6", out var format);
        // An opportunity count of 2 shows both hands were counted again.
        Assert.Equal(2, sp.GetRequiredService<StatsRepository>().HeroIn(format!).Counters["VPIP"].Opp);
    }

    [Fact]
    public void Bankroll_movement_and_hands_make_the_overview()
    {
        var sp = Open();
        Import(sp);
        var bankroll = sp.GetRequiredService<BankrollRepository>();
        bankroll.AddMovement(new BankrollMovement("", Stars, "initial", 5000, "EUR", "2024-04-01T00:00:00", null));

        var overview = BankrollOverview.Build(bankroll.ListMovements(), sp.GetRequiredService<HandsRepository>().ListHeroResults(), bankroll.ListSnapshots());

        var room = Assert.Single(overview.Rooms);
        // 5000 initial cents plus 50 from poker gives a balance of 5050.
        Assert.Equal((5000L, 50L, 5050L), (room.Breakdown.InitialCents, room.Breakdown.PokerCents, room.BalanceCents));
        Assert.Equal(5050, overview.Total.Cents);
    }

    public void Dispose()
    {
        // The providers are disposed before the folder goes, because their account files live
        // inside it.
        foreach (var sp in _providers) sp.Dispose();
        Directory.Delete(_dir, recursive: true);
    }
}
