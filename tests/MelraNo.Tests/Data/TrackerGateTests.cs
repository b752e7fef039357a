using System.Text;
using MelraNo.App.Composition;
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

    /// <summary>Cloud and Data as the App joins them, started, with a new trial account signed in whose nickname is Hero.</summary>
    private async Task<(ServiceProvider Sp, string UserId, string Dir)> SignedInAsync()
    {
        var dir = server.NewDataDirectory();
        var sp = server.Services(dir, s => s.AddMelraNoData(dir));
        foreach (var service in sp.GetServices<IHostedService>()) await service.StartAsync(default);
        var auth = await server.SignedInAsync(sp);
        sp.GetRequiredService<AppConfig>().SetAccountNickname(Stars, "Hero");
        return (sp, auth.Current!.UserId, dir);
    }

    [Fact]
    public async Task Watched_file_of_an_expired_trial_is_not_stored()
    {
        var (sp, userId, dir) = await SignedInAsync();
        using var _ = sp;
        await server.TrialEndedAsync(userId);
        var folder = Directory.CreateDirectory(Path.Combine(dir, "hh")).FullName;
        sp.GetRequiredService<AppConfig>().SetHhFolders([new HhFolder(Stars, folder)]);
        var watcher = sp.GetRequiredService<HhFolderWatcher>();
        watcher.Reload();
        var imported = 0;
        watcher.Imported += (_, _) => imported++;

        File.Copy(Sample, Path.Combine(folder, Path.GetFileName(Sample)));
        await Task.Delay(3000);

        Assert.Equal(0, imported);
        Assert.Equal(0, sp.GetRequiredService<HandsRepository>().CountHands());
    }

    [Fact]
    public async Task Trial_import_right_after_sign_in_stops_at_the_cap()
    {
        var (sp, _, dir) = await SignedInAsync();
        using var _ = sp;
        // The sample's two hands again and again under new hand numbers: more hands than the trial's cap.
        var sample = File.ReadAllText(Sample);
        var text = new StringBuilder();
        for (var i = 0; i < LegalSite.TrialHands / 2 + 1; i++)
            text.Append(sample.Replace("#2500000000", $"#{3000000000 + i * 100}")).Append("\n\n");
        var path = Path.Combine(Directory.CreateDirectory(dir).FullName, "HH20240502 Alpha II.txt");
        File.WriteAllText(path, text.ToString());

        var report = sp.GetRequiredService<ImportCoordinator>().ImportPaths([path]);

        Assert.Equal((LegalSite.TrialHands, 2), (report.HandsInserted, report.HandsCapped));
        Assert.Equal(LegalSite.TrialHands, sp.GetRequiredService<HandsRepository>().CountHands());
    }
}
