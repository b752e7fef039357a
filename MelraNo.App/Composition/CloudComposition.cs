using MelraNo.Cloud;
using MelraNo.Cloud.Access;
using MelraNo.Cloud.Accounts;
using MelraNo.Cloud.Analysis;
using MelraNo.Cloud.Auth;
using MelraNo.Cloud.Credits;
using MelraNo.Cloud.Privacy;
using MelraNo.Cloud.Subscriptions;
using MelraNo.Cloud.Support;
using MelraNo.Cloud.Sync;
using MelraNo.Cloud.Updates;
using MelraNo.Cloud.Versions;
using MelraNo.Cloud.Withdrawal;
using MelraNo.Core.Configuration;
using MelraNo.Core.Diagnostics;
using MelraNo.Core.Players;
using MelraNo.Core.Sync;
using Microsoft.Extensions.DependencyInjection.Extensions;

namespace MelraNo.App.Composition;

/// <summary>Creates the cloud configs and HTTP clients and registers the Cloud services the UI and the host use.</summary>
public static class CloudComposition
{
    /// <param name="serverUrl">One address serving auth (/auth/v1), tables (/rest/v1) and the app API, as the
    /// stand-in does; null uses the addresses of <paramref name="env"/>.</param>
    /// <param name="dataDirectory">Folder of the session and recent-login files; null uses <see cref="AppPaths.ResolveDataDirectory"/>.</param>
    /// <remarks><see cref="SyncService"/> takes <see cref="ISyncSnapshotSource"/>, <see cref="ISyncSnapshotSink"/> and
    /// <see cref="StatsRebuildStatus"/> from the Data composition; <see cref="IActivityLog"/> is used when registered.</remarks>
    public static IServiceCollection AddMelraNoCloud(this IServiceCollection s, AppEnvironment env,
        string? serverUrl = null, string? dataDirectory = null)
    {
        var api = serverUrl is null ? AnalysisApiConfig.TryFor(env) : new AnalysisApiConfig(serverUrl);
        var supabase = serverUrl is null ? SupabaseConfig.TryFor(env) : new SupabaseConfig(serverUrl, SupabaseConfig.TryFor(env).AnonKey);
        var data = dataDirectory ?? AppPaths.ResolveDataDirectory(env);
        var http = new HttpClient();
        // The analysis waits for the model: its own client, with the analysis timeout.
        var analysisHttp = new HttpClient { Timeout = AnalysisApiClient.DefaultTimeout };
        static IActivityLog? Log(IServiceProvider sp) => sp.GetService<IActivityLog>();

        s.TryAdd(ServiceDescriptor.Singleton(typeof(AppEnvironment), env));
        s.AddSingleton(api);
        s.AddSingleton(supabase);

        s.AddSingleton<IGoTrueClient>(new GoTrueClient(http, supabase));
        s.AddSingleton<ISessionStore>(new FileSessionStore(Path.Combine(data, "session.json")));
        s.AddSingleton<IRecentLoginStorage>(new FileRecentLoginStorage(Path.Combine(data, "recent-logins.json")));
        s.AddSingleton<IAttributionCodeChecker>(new ApiAttributionCodeChecker(http, api));
        s.AddSingleton(sp => new AuthService(sp.GetRequiredService<IGoTrueClient>(), sp.GetRequiredService<ISessionStore>(),
            log: Log(sp), codes: sp.GetRequiredService<IAttributionCodeChecker>()));
        s.AddSingleton(sp => new RecentLogins(sp.GetRequiredService<IRecentLoginStorage>()));
        s.AddSingleton<AccountClosureNotice>();

        s.AddSingleton<IAccountClient>(new AccountClient(http, supabase));
        s.AddSingleton<AccountService>();
        s.AddSingleton<IAccountDeletionClient>(new ApiAccountDeletionClient(http, api));
        s.AddSingleton<AccountDeletionService>();

        s.AddSingleton<ISubscriptionClient>(new ApiSubscriptionClient(http, api));
        s.AddSingleton(sp => new EntitlementService(sp.GetRequiredService<ISubscriptionClient>(), sp.GetRequiredService<AuthService>()));
        s.AddSingleton<BillingService>();
        s.AddSingleton<PaymentWaitStore>();
        s.AddSingleton<ICreditsClient>(new ApiCreditsClient(http, api));
        s.AddSingleton(sp => new CreditBalanceService(sp.GetRequiredService<ICreditsClient>(), sp.GetRequiredService<AuthService>(), log: Log(sp)));

        s.AddSingleton<IAnalysisApiClient>(new AnalysisApiClient(analysisHttp, api));
        s.AddSingleton<ISupportClient>(new ApiSupportClient(http, api));
        s.AddSingleton<IWithdrawalClient>(new ApiWithdrawalClient(http, api));
        s.AddSingleton<WithdrawalService>();
        s.AddSingleton<IDataExportClient>(new ApiDataExportClient(http, api));

        s.AddSingleton<ISyncClient>(new SyncClient(http, supabase));
        s.AddSingleton(sp => new SyncService(sp.GetRequiredService<ISyncClient>(), sp.GetRequiredService<ISyncSnapshotSource>(),
            sp.GetRequiredService<ISyncSnapshotSink>(), sp.GetRequiredService<AuthService>(), sp.GetRequiredService<StatsRebuildStatus>()));
        s.AddSingleton(sp => new SyncOrchestrator(sp.GetRequiredService<SyncService>(), Log(sp)));

        var versions = new ApiClientVersionClient(http, api);
        s.AddSingleton<IClientVersionClient>(versions);
        // The contact probe is the anonymous client-version call: it answers whenever the server does.
        s.AddSingleton(new ServerContactWatchdog(
            async ct => await versions.AskAsync(ct).ConfigureAwait(false) is ClientVersionReply.Ok,
            () => Environment.TickCount64));
        return s;
    }
}
