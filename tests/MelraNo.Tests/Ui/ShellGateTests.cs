/*
 * Drives the app's shell through the gates in front of the main page: sign-up with an e-mailed
 * code, the telemetry consent prompt, the username prompt, the login for a signed-out user and the
 * update screen for a newer release. Each test starts its own UiApp on the shared server fixture.
 * The update test starts a second server set to announce release 9.0.0 and disposes it in finally.
 * The page counts as reached once an element with id page renders.
 */
using System.Security.Cryptography;
using Bunit;
using MelraNo.Cloud.Accounts;
using MelraNo.Core.Diagnostics;
using MelraNo.Core.Installer;
using MelraNo.Tests.Cloud;
using MelraNo.Ui.Services;
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Web;
using Microsoft.Extensions.DependencyInjection;

namespace MelraNo.Tests.Ui;

[Collection(StandInCollection.Name)]
public class ShellGateTests(StandIn server)
{
    private static readonly TimeSpan Wait = TimeSpan.FromSeconds(10);

    [Fact]
    public async Task New_account_signs_up_confirms_consents_picks_a_username_and_reaches_the_page()
    {
        await using var app = new UiApp(server);
        await app.StartAsync();
        var shell = app.Shell();
        var cut = (IRenderedComponent<IComponent>)shell;
        var email = StandIn.NewEmail();

        await app.ClickAsync(cut, "login.btn.to_signup");
        await shell.InvokeAsync(() => shell.Find("input[type=email]").Input(email));
        await shell.InvokeAsync(() => shell.Find("input[type=password]").Input(StandIn.Password));
        await shell.InvokeAsync(() => shell.Find("input[type=checkbox]").Change(true));
        await shell.InvokeAsync(() => shell.Find("button.btn.primary").Click());
        // The one-time code field marks the confirm step, and the code for this e-mail is then
        // fetched from the server.
        shell.WaitForElement("input[autocomplete=one-time-code]", Wait);
        var code = await server.CodeAsync(email, "signup");
        await shell.InvokeAsync(() => shell.Find("input[autocomplete=one-time-code]").Input(code));
        await shell.InvokeAsync(() => shell.Find("button.btn.primary").Click());

        // After confirming, the telemetry prompt comes next, and accepting it grants consent.
        await app.ClickAsync(cut, "layout.consent.accept");
        shell.WaitForElement("input[maxlength='20']", Wait);
        // gate_user plus at most three digits is 12 characters, within the field's 20.
        var username = "gate_user" + Random.Shared.Next(1000);
        await shell.InvokeAsync(() => shell.Find("input[maxlength='20']").Input(username));
        await app.ClickAsync(cut, "username.btn.confirm");

        shell.WaitForElement("#page", Wait);
        Assert.Equal(TelemetryConsent.Granted, app.Services.GetRequiredService<ITelemetryConsentService>().State);
        // The username is read back from the account service as an Ok result.
        Assert.IsType<UsernameResult.Ok>(await app.Services.GetRequiredService<AccountService>().GetUsernameAsync());
    }

    [Fact]
    public async Task Declined_consent_is_recorded_and_the_username_gate_follows()
    {
        await using var app = new UiApp(server);
        await app.StartAsync();
        // Signing in first takes the shell straight to the consent prompt instead of the login.
        await server.SignedInAsync(app.Services);
        var shell = app.Shell();

        await app.ClickAsync((IRenderedComponent<IComponent>)shell, "layout.consent.decline");

        shell.WaitForElement("input[maxlength='20']", Wait);
        Assert.Equal(TelemetryConsent.Denied, app.Services.GetRequiredService<ITelemetryConsentService>().State);
    }

    [Fact]
    public async Task Signed_out_user_sees_the_login()
    {
        await using var app = new UiApp(server);
        await app.StartAsync();
        var shell = app.Shell();

        shell.WaitForElement(".login-card input[type=password]", Wait);
        // Without a session the main page does not render.
        Assert.Empty(shell.FindAll("#page"));
    }

    [Fact]
    public async Task A_newer_release_stops_at_the_update_screen_and_installs_only_a_package_matching_its_hash()
    {
        // A separate server whose announced release is 9.0.0, newer than the app's own version.
        var newer = new StandIn { Settings = ["--Stub:ReleaseVersion=9.0.0"] };
        await newer.InitializeAsync();
        try
        {
            await using var app = new UiApp(newer);
            await app.StartAsync();
            var shell = app.Shell();

            var now = app.L["layout.update.now"];
            // Waits until exactly one button reads the update-now text.
            shell.WaitForAssertion(() => Assert.Single(shell.FindAll("button"), b => b.TextContent.Trim() == now), Wait);
            // The click returns once the installer has answered: the package handed to the OS leaves the screen downloaded.
            await shell.InvokeAsync(() => shell.FindAll("button").Single(b => b.TextContent.Trim() == now).ClickAsync(new MouseEventArgs()));

            Assert.Contains(string.Format(app.L["layout.update.downloading"], 100), shell.Markup);
            Assert.DoesNotContain(app.L["layout.update.failed"], shell.Markup);
            var release = app.Services.GetRequiredService<ClientVersionService>().LastRelease!;
            var package = Path.Combine(app.DataDirectory, "updates", "melrano-9.0.0.pkg");
            // The SHA-256 of the downloaded package, in lower-case hex, must equal the hash the
            // release announced.
            Assert.Equal(release.PackageSha256, Convert.ToHexStringLower(SHA256.HashData(File.ReadAllBytes(package))));
            // The update screen still keeps the main page from rendering.
            Assert.Empty(shell.FindAll("#page"));

            // A copy of the release with another version and a replaced hash must be refused with
            // Mismatch and leave no 9.0.1 package on disk.
            var forged = release with { Version = "9.0.1", PackageSha256 = new string('0', 64) };
            var refused = await app.Services.GetRequiredService<IUpdateInstaller>().InstallAsync(forged);
            Assert.Equal(UpdatePinVerdict.Mismatch, Assert.IsType<UpdateInstallResult.Refused>(refused).Reason);
            Assert.False(File.Exists(Path.Combine(app.DataDirectory, "updates", "melrano-9.0.1.pkg")));
        }
        finally
        {
            await newer.DisposeAsync();
        }
    }
}
