/*
 * Exercises the account services against the shared StandIn server: reading and claiming a
 * username, deleting an account behind a password check, and the throttle on data exports. Each
 * test builds its own service provider and signs in a fresh account through SignedInAsync, so the
 * tests share only the server's state.
 */
using MelraNo.Cloud.Accounts;
using MelraNo.Cloud.Auth;
using MelraNo.Cloud.Privacy;
using Microsoft.Extensions.DependencyInjection;

namespace MelraNo.Tests.Cloud;

[Collection(StandInCollection.Name)]
public class AccountTests(StandIn server)
{
    [Fact]
    public async Task Username_is_read_claimed_and_taken_once()
    {
        // A p followed by twelve hex characters of a new GUID, e.g. p3f9a0c1b2d4e, keeps the name
        // unique on the shared server across runs and across tests.
        var name = "p" + Guid.NewGuid().ToString("N")[..12];
        using var first = server.Services();
        await server.SignedInAsync(first);
        var accounts = first.GetRequiredService<AccountService>();
        // A fresh account has no username yet, and this comes back as an Ok carrying null, not as
        // a failure.
        Assert.Null(Assert.IsType<UsernameResult.Ok>(await accounts.GetUsernameAsync()).Username);
        // The claim is sent padded and upper-cased, yet the next read returns the bare lower-case
        // name, so the claim trims and lower-cases it before storing.
        Assert.IsType<ClaimResult.Ok>(await accounts.ClaimUsernameAsync(" " + name.ToUpperInvariant() + " "));
        Assert.Equal(name, Assert.IsType<UsernameResult.Ok>(await accounts.GetUsernameAsync()).Username);

        using var second = server.Services();
        await server.SignedInAsync(second);
        // A second account claiming the name in its stored form gets Taken, so a name belongs to
        // one account only.
        Assert.IsType<ClaimResult.Taken>(await second.GetRequiredService<AccountService>().ClaimUsernameAsync(name));
    }

    [Fact]
    public async Task Deletion_needs_the_password_then_closes_the_account()
    {
        using var sp = server.Services();
        var auth = await server.SignedInAsync(sp);
        var email = auth.Current!.Email;
        var deletion = sp.GetRequiredService<AccountDeletionService>();

        // The wrong password is refused with code wrong_password and does not close the account,
        // which is why the retry with the right password is accepted.
        Assert.Equal("wrong_password", Assert.IsType<AccountDeletionResult.Failure>(await deletion.DeleteAsync("wrong-pass")).Code);
        var accepted = Assert.IsType<AccountDeletionResult.Accepted>(await deletion.DeleteAsync(StandIn.Password));
        Assert.True(accepted.PurgeAfter > accepted.RequestedAt);
        // Acceptance signs the client out and leaves one closure notice carrying the old e-mail.
        // Later sign-ins with that e-mail then fail as an inactive account.
        Assert.False(auth.IsAuthenticated);
        Assert.True(sp.GetRequiredService<AccountClosureNotice>().TryConsume(out var notice));
        Assert.Equal(email, notice.Email);
        Assert.True(AuthService.IsAccountInactive(Assert.IsType<AuthResult.Failure>(await auth.LoginAsync(email, StandIn.Password))));
    }

    [Fact]
    public async Task Data_export_is_refused_when_asked_again_too_soon()
    {
        using var sp = server.Services();
        var auth = await server.SignedInAsync(sp);
        var export = sp.GetRequiredService<IDataExportClient>();
        var token = (await auth.GetValidAccessTokenAsync())!;
        Assert.Contains(auth.Current!.Email, Assert.IsType<DataExportResult.Ok>(await export.ExportAsync(token)).Json);
        // An export asked for right after the first one is TooSoon, with a retry time still in the
        // future. The bad token after it is refused as unauthorized, not reported as TooSoon.
        Assert.True(Assert.IsType<DataExportResult.TooSoon>(await export.ExportAsync(token)).RetryAfter > DateTimeOffset.UtcNow);
        Assert.Equal("unauthorized", Assert.IsType<DataExportResult.Failure>(await export.ExportAsync("not-a-token")).Code);
    }
}
