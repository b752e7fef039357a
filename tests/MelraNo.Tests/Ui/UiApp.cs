using System.Globalization;
using Bunit;
using MelraNo.App.Composition;
using MelraNo.Cloud.Accounts;
using MelraNo.Core.Configuration;
using MelraNo.Core.Localization;
using MelraNo.Tests.Cloud;
using MelraNo.Ui.Layout;
using MelraNo.Ui.Services;
using Microsoft.AspNetCore.Components;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Hosting;

namespace MelraNo.Tests.Ui;

/// <summary>A bUnit context holding the app's own registrations (Cloud, Data, UI), pointed at the in-process stand-in.</summary>
public sealed class UiApp : BunitContext
{
    public UiApp(StandIn server)
    {
        Server = server;
        var dir = DataDirectory = server.NewDataDirectory();
        Services.AddMelraNoCloud(AppEnvironment.Development, server.Url, dir).AddMelraNoData(dir)
            .AddMelraNoUi(AppEnvironment.Development, dir);
        JSInterop.Mode = JSRuntimeMode.Loose;
    }

    public StandIn Server { get; }

    public string DataDirectory { get; }

    public ILocalizer L => Services.GetRequiredService<ILocalizer>();

    /// <summary>Starts what the app runs by itself (account store switching, watcher, host jobs).</summary>
    public async Task StartAsync()
    {
        foreach (var h in Services.GetServices<IHostedService>()) await h.StartAsync(default);
    }

    /// <summary>A new account past every gate: signed in, consent answered, username claimed.</summary>
    public async Task ReadyAsync()
    {
        await StartAsync();
        await Server.SignedInAsync(Services);
        Services.GetRequiredService<ITelemetryConsentService>().Grant();
        Assert.IsType<ClaimResult.Ok>(await Services.GetRequiredService<AccountService>().ClaimUsernameAsync("u" + Guid.NewGuid().ToString("N")[..10]));
    }

    /// <summary>The app sets the UI language's culture process-wide; other tests keep their own.</summary>
    protected override void Dispose(bool disposing)
    {
        CultureInfo.DefaultThreadCurrentCulture = CultureInfo.DefaultThreadCurrentUICulture = null;
        base.Dispose(disposing);
    }

    /// <summary>The layout with a stand-in page as its body.</summary>
    public IRenderedComponent<MainLayout> Shell() =>
        Render<MainLayout>(p => p.Add(x => x.Body, (RenderFragment)(b => b.AddMarkupContent(0, "<p id=\"page\">page</p>"))));

    /// <summary>Clicks the button whose text is the catalog text of <paramref name="key"/>, once it is there; found and clicked in one step on the renderer's thread.</summary>
    public async Task ClickAsync(IRenderedComponent<IComponent> cut, string key)
    {
        cut.WaitForAssertion(() => Assert.Single(cut.FindAll("button"), b => b.TextContent.Trim() == L[key]), TimeSpan.FromSeconds(10));
        await cut.InvokeAsync(() => cut.FindAll("button").Single(b => b.TextContent.Trim() == L[key]).Click());
    }
}
