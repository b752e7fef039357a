/*
 * Checks that a sign-in through auth opens the per-user account file and that logout closes it.
 * The hosted services are started first so they are running when auth changes. A theme set while
 * signed in is not the theme read after logout.
 */
using MelraNo.App.Composition;
using MelraNo.Data;
using MelraNo.Tests.Cloud;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Hosting;

namespace MelraNo.Tests.Data;

[Collection(StandInCollection.Name)]
public class AccountStoreTests(StandIn server)
{
    [Fact]
    public async Task Sign_in_opens_the_account_file_and_sign_out_closes_it()
    {
        var dir = server.NewDataDirectory();
        using var sp = server.Services(dir, s => s.AddMelraNoData(dir));
        // The provider is not a host, so each hosted service is started by hand before signing in.
        foreach (var service in sp.GetServices<IHostedService>()) await service.StartAsync(default);
        var store = sp.GetRequiredService<AccountStore>();

        // Unlike the sync tests, nothing calls SignIn on the store here. Its UserId has to follow
        // the auth sign-in alone.
        var auth = await server.SignedInAsync(sp);
        sp.GetRequiredService<AppConfig>().SetTheme("dark");

        var userId = auth.Current!.UserId;
        Assert.Equal(userId, store.UserId);
        Assert.True(File.Exists(AccountStore.PathFor(dir, userId)));
        await auth.LogoutAsync();
        Assert.Null(store.UserId);
        // "dark" was set while signed in, but after logout GetTheme returns "light".
        Assert.Equal("light", sp.GetRequiredService<AppConfig>().GetTheme());
    }
}
