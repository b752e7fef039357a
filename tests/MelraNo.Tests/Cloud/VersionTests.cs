using System.Net;
using System.Net.Sockets;
using MelraNo.App.Composition;
using MelraNo.Cloud.Access;
using MelraNo.Cloud.Updates;
using MelraNo.Core.Access;
using MelraNo.Core.Configuration;
using Microsoft.Extensions.DependencyInjection;

namespace MelraNo.Tests.Cloud;

[Collection(StandInCollection.Name)]
public class VersionTests(StandIn server)
{
    [Fact]
    public async Task The_server_declares_the_release_and_answers_the_contact_probe()
    {
        using var sp = server.Services();
        var release = Assert.IsType<ClientVersionReply.Ok>(await sp.GetRequiredService<IClientVersionClient>().AskAsync()).Release;
        Assert.False(string.IsNullOrEmpty(release.Version));
        // 64 characters is a SHA-256 digest written in hex: 32 bytes, two characters each.
        Assert.Equal(64, release.PackageSha256.Length);
        Assert.Equal(ServerContactState.Reachable, await sp.GetRequiredService<ServerContactWatchdog>().PokeAsync(force: true));
    }

    [Fact]
    public async Task A_silent_server_turns_the_contact_state_to_warn()
    {
        // Port 0 lets the operating system choose a free port. Stopping the listener right away
        // leaves an address that refuses connections.
        var listener = new TcpListener(IPAddress.Loopback, 0);
        listener.Start();
        var closed = $"http://127.0.0.1:{((IPEndPoint)listener.LocalEndpoint).Port}";
        listener.Stop();
        using var sp = new ServiceCollection().AddMelraNoCloud(AppEnvironment.Development, closed, server.NewDataDirectory()).BuildServiceProvider();

        Assert.Equal("network", Assert.IsType<ClientVersionReply.Unreachable>(await sp.GetRequiredService<IClientVersionClient>().AskAsync()).Code);
        var watchdog = sp.GetRequiredService<ServerContactWatchdog>();
        Assert.Equal(ServerContactState.Warn, await watchdog.PokeAsync(force: true));
        // Warn is not yet a block: TimeUntilBlock is still positive.
        Assert.True(watchdog.TimeUntilBlock > TimeSpan.Zero);
    }

    [Fact]
    public async Task A_probe_that_times_out_counts_as_a_failed_contact()
    {
        // The probe throws TaskCanceledException, as an HttpClient timeout does. The poke must
        // count this as a failed contact and not let the exception escape.
        var watchdog = new ServerContactWatchdog(_ => throw new TaskCanceledException("timeout"), () => 0);
        Assert.Equal(ServerContactState.Warn, await watchdog.PokeAsync(force: true));
    }
}
