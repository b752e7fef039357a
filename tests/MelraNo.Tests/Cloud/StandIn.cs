using System.Net.Http.Json;
using MelraNo.App.Composition;
using System.Text.Json.Nodes;
using MelraNo.Cloud.Auth;
using MelraNo.Cloud.Privacy;
using MelraNo.Core.Configuration;
using MelraNo.Stubs;
using Microsoft.AspNetCore.Builder;
using Microsoft.Extensions.DependencyInjection;

namespace MelraNo.Tests.Cloud;

/// <summary>The stand-in server started in process on a free loopback port, shared by the cloud tests.</summary>
public sealed class StandIn : IAsyncLifetime
{
    public const string Password = "password-1";
    private readonly string _data = Path.Combine(Path.GetTempPath(), "melrano-cloud-tests", Guid.NewGuid().ToString("N"));
    private WebApplication _app = null!;
    private readonly HttpClient _http = new();

    public string Url { get; private set; } = "";

    /// <summary>More stand-in settings for a test's own server (e.g. <c>--Stub:ReleaseVersion=9.0.0</c>).</summary>
    public string[] Settings { get; init; } = [];

    public async Task InitializeAsync()
    {
        _app = StubServer.Build(["--urls", "http://127.0.0.1:0", "--Stub:TestRoutes=true", .. Settings]);
        await _app.StartAsync();
        Url = _app.Urls.First();
    }

    public async Task DisposeAsync()
    {
        await _app.DisposeAsync();
        if (Directory.Exists(_data)) Directory.Delete(_data, true);
    }

    /// <summary>The Cloud services as the app composes them, pointed at the stand-in, with their own data folder.</summary>
    public ServiceProvider Services(string? dataDirectory = null, Action<IServiceCollection>? more = null)
    {
        var s = new ServiceCollection().AddMelraNoCloud(AppEnvironment.Development, Url, dataDirectory ?? NewDataDirectory());
        more?.Invoke(s);
        return s.BuildServiceProvider();
    }

    public string NewDataDirectory() => Path.Combine(_data, Guid.NewGuid().ToString("N"));

    public static string NewEmail() => $"u{Guid.NewGuid():N}@example.org";

    /// <summary>The code the stand-in "mailed" (test-only route).</summary>
    public async Task<string> CodeAsync(string email, string kind) =>
        (await _http.GetFromJsonAsync<Dictionary<string, string>>($"{Url}/test/codes/{email}"))![kind];

    /// <summary>Sets the account paid (test-only route): the app line, plus an AI plan when given.</summary>
    public async Task PaidAsync(string userId, string? ai = null) =>
        (await _http.PostAsJsonAsync($"{Url}/test/accounts/{userId}/paid", new { ai })).EnsureSuccessStatusCode();

    /// <summary>Moves the account's trial end into the past (test-only route).</summary>
    public async Task TrialEndedAsync(string userId) =>
        (await _http.PostAsync($"{Url}/test/accounts/{userId}/trial-ended", null)).EnsureSuccessStatusCode();

    /// <summary>A new account, signed up and confirmed through <see cref="AuthService"/>, signed in on <paramref name="sp"/>.</summary>
    public async Task<AuthService> SignedInAsync(IServiceProvider sp, string? email = null)
    {
        var auth = sp.GetRequiredService<AuthService>();
        email ??= NewEmail();
        Assert.IsType<AuthResult.EmailConfirmationRequired>(await auth.SignUpAsync(email, Password));
        Assert.IsType<AuthResult.Success>(await auth.ConfirmSignUpAsync(email, await CodeAsync(email, "signup")));
        return auth;
    }

    /// <summary>The referral code of the signed-in account, as its data export shows it.</summary>
    public static async Task<string> ReferralCodeAsync(IServiceProvider sp)
    {
        var token = await sp.GetRequiredService<AuthService>().GetValidAccessTokenAsync();
        var export = Assert.IsType<DataExportResult.Ok>(await sp.GetRequiredService<IDataExportClient>().ExportAsync(token!));
        return JsonNode.Parse(export.Json)!["account"]!["referralCode"]!.GetValue<string>();
    }
}

[CollectionDefinition(Name)]
public sealed class StandInCollection : ICollectionFixture<StandIn>
{
    public const string Name = "stand-in";
}
