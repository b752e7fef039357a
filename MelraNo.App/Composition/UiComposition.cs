using MelraNo.App.Host;
using MelraNo.Cloud.Access;
using MelraNo.Cloud.Analysis;
using MelraNo.Cloud.Updates;
using MelraNo.Core.Configuration;
using MelraNo.Core.Diagnostics;
using MelraNo.Core.Localization;
using MelraNo.Core.Overlay;
using MelraNo.Core.Parsing;
using MelraNo.Core.Players;
using MelraNo.Core.Tracking;
using MelraNo.Core.Updates;
using MelraNo.Data;
using MelraNo.Stubs.Desktop;
using MelraNo.Ui;
using MelraNo.Ui.Localization;
using MelraNo.Ui.Services;

namespace MelraNo.App.Composition;

/// <summary>
/// Creates and registers the UI's own services and the host services of <c>MelraNo.Ui.Services</c>,
/// over the Cloud and Data registrations; the live tracking (started by HostJobs) reads its table windows from
/// <c>{data}/table-windows.json</c> (stand-in) and draws the HUD through a stand-in renderer whose calibration
/// drags (<c>{data}/seat-drags.json</c>) move the stored seat anchors.
/// </summary>
public static class UiComposition
{
    public static IServiceCollection AddMelraNoUi(this IServiceCollection s, AppEnvironment env, string dataDirectory)
    {
        var localizer = new CatalogLocalizer(EmbeddedCatalogLoader.LoadAll(), UiLanguage.Italian);
        s.AddSingleton(localizer);
        s.AddSingleton<ILocalizer>(localizer);
        var log = new ActivityLog();
        s.AddSingleton<IActivityLog>(log);
        s.AddSingleton<IActivityLogReader>(log);
        s.AddSingleton<ErrorReporter>();
        s.AddSingleton(new DeviceInfo(DeviceId(dataDirectory)));

        s.AddSingleton<AiConversation>();
        // The folder of the local analysis history the account page names.
        s.AddSingleton(new AnalysisHistoryStore(Path.Combine(
            Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "IxteTro", "IAHistoryAnalysis")));
        s.AddSingleton<TrialCounter>();
        s.AddSingleton<PendingAnalysisRecovery>();
        s.AddSingleton<SupportService>();
        s.AddSingleton<ClientOutdatedSignal>();
        s.AddSingleton<UnsupportedVariantNotifier>();
        s.AddSingleton<ParserHealthAlert>();
        s.AddSingleton<AppActivationBroker>();
        s.AddSingleton<FileDropBroker>();
        s.AddSingleton<IReadOnlyList<PlatformOption>>(sp =>
            [.. sp.GetRequiredService<HandParserRegistry>().Enabled.Select(p => new PlatformOption(p.Code, p.Label, p.Enabled))]);
        s.AddSingleton(sp => new ClientVersionService(sp.GetRequiredService<IClientVersionClient>(),
            sp.GetRequiredKeyedService<AppConfig>(DataComposition.InstallationConfig),
            ClientVersion.TryParse(AppInfo.Version, out var current) ? current : throw new InvalidOperationException("AppInfo.Version"),
            env, blockWhenUnverified: env == AppEnvironment.Production, log: log));

        s.AddSingleton<IServerContactMonitor, ServerContactMonitor>();
        s.AddSingleton<ICloudSyncCoordinator, CloudSyncCoordinator>();
        s.AddSingleton<ITelemetryConsentService, TelemetryConsentService>();
        s.AddSingleton<ILanguageService, LanguageService>();
        s.AddSingleton<ISupportLogProvider>(new SupportLogProvider(log));
        s.AddSingleton<IFolderPickerService, FolderPickerService>();
        s.AddSingleton<IFileSaveService, FileSaveService>();
        s.AddSingleton<IUpdateInstaller>(sp => new UpdateInstaller(new HttpClient(), sp.GetRequiredService<AnalysisApiConfig>(),
            Path.Combine(dataDirectory, "updates")));

        // Live tracking: the table windows (stand-in source), their seating and the HUD (stand-in renderer).
        s.AddSingleton(sp => new LiveTableSet(sp.GetRequiredService<HandParserRegistry>().Enabled));
        s.AddSingleton(sp => new LiveSeatingService(sp.GetRequiredService<LiveTableSet>(), sp.GetRequiredService<HandParserRegistry>().Enabled));
        s.AddSingleton<KeptOverlayRenderer>();
        s.AddSingleton(sp =>
        {
            var config = sp.GetRequiredService<AppConfig>();
            var calibration = sp.GetRequiredService<SeatCalibrationStore>();
            var stats = sp.GetRequiredService<StatsRepository>();
            var renderer = sp.GetRequiredService<KeptOverlayRenderer>();
            // The account's own nickname reads the hero's counters; everyone else the opponents'.
            var overlay = new OverlayManager(sp.GetRequiredService<LiveTableSet>(), renderer,
                (platform, nick, format) => config.GetAccountNickname(platform) is { } own && PlayerId.Normalize(own) == PlayerId.Normalize(nick)
                    ? stats.HeroIn(format) : stats.OpponentIn(platform, nick, format),
                config.GetHudStatCodes(), StatReliability.MinShown,
                () => new HudTexts(localizer["hud.hands"], localizer["hud.low_sample"], localizer["hud.calibrate"],
                    localizer["hud.exit_calibration"], localizer["hud.updating"]),
                sp.GetRequiredService<StatsRebuildStatus>(), (platform, seats) => calibration.Get(platform, seats) ?? [],
                config.GetHudStatLabels());
            // A seat box dragged in calibration moves its anchor in the platform's stored layout, and every window is redrawn.
            renderer.SeatDragged += drag =>
            {
                calibration.Set(drag.Table.PlatformCode, drag.RingSize,
                    SeatHudProjector.Calibrate(calibration.Get(drag.Table.PlatformCode, drag.RingSize), drag));
                overlay.RefreshAll();
            };
            return overlay;
        });
        s.AddSingleton(TimeProvider.System);
        s.AddSingleton<ILiveSystemsHost, LiveSystemsHost>();
        s.AddHostedService(sp => ActivatorUtilities.CreateInstance<HostJobs>(sp, dataDirectory));
        return s;
    }

    /// <summary>This installation's id, made once and kept in the data folder.</summary>
    private static string DeviceId(string dataDirectory)
    {
        var path = Path.Combine(dataDirectory, "device-id");
        if (File.Exists(path)) return File.ReadAllText(path).Trim();
        Directory.CreateDirectory(dataDirectory);
        var id = Guid.NewGuid().ToString();
        File.WriteAllText(path, id);
        return id;
    }
}
