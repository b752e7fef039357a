/*
 * Exercises AuthService against the StandIn server: sign-up with e-mailed codes, sign-in failures,
 * restoring a session across restarts, refresh handling, password and e-mail changes, and
 * attribution codes at sign-up. Codes are read back with CodeAsync, keyed by kind: signup,
 * recovery or email_change. A restart is a new provider built on the same data directory, which is
 * where the stored session lives.
 */
using MelraNo.Cloud.Auth;
using Microsoft.Extensions.DependencyInjection;

namespace MelraNo.Tests.Cloud;

[Collection(StandInCollection.Name)]
public class AuthTests(StandIn server)
{
    [Fact]
    public async Task Sign_up_confirm_sign_in_restore_and_sign_out()
    {
        // The three providers below share this one data directory, standing for a single
        // installation started three times.
        var data = server.NewDataDirectory();
        var email = StandIn.NewEmail();
        using (var sp = server.Services(data))
        {
            var auth = sp.GetRequiredService<AuthService>();
            // Sign-up does not sign in; it asks for the e-mailed code, which can be resent and is
            // checked, so a made-up code fails and only the real one succeeds.
            Assert.IsType<AuthResult.EmailConfirmationRequired>(await auth.SignUpAsync(email, StandIn.Password, termsVersion: "2026-10-12"));
            Assert.IsType<CloudResult.Ok>(await auth.ResendSignUpCodeAsync(email));
            Assert.IsType<AuthResult.Failure>(await auth.ConfirmSignUpAsync(email, "not-a-code"));
            Assert.IsType<AuthResult.Success>(await auth.ConfirmSignUpAsync(email, await server.CodeAsync(email, "signup")));
            await auth.LogoutAsync();
            Assert.False(auth.IsAuthenticated);
            // Once confirmed, the address is taken, so a second sign-up reports EmailAlreadyExists
            // while signing in with the password works.
            Assert.IsType<AuthResult.EmailAlreadyExists>(await auth.SignUpAsync(email, StandIn.Password));
            Assert.IsType<AuthResult.Success>(await auth.LoginAsync(email, StandIn.Password));
        }

        // A restart finds the stored session and refreshes it.
        using (var sp = server.Services(data))
        {
            var auth = sp.GetRequiredService<AuthService>();
            // The second start finds the session stored by the sign-in above and reports
            // Authenticated for the same e-mail.
            Assert.Equal(StartupAuth.Authenticated, await auth.StartOnlineSessionAsync());
            Assert.Equal(email, auth.Current!.Email);
            Assert.NotNull(await auth.GetValidAccessTokenAsync());
            await auth.LogoutAsync();
        }

        // The logout at the end of the second block cleared the stored session, so the third start
        // needs a login.
        using (var sp = server.Services(data))
            Assert.Equal(StartupAuth.NeedsLogin, await sp.GetRequiredService<AuthService>().StartOnlineSessionAsync());
    }

    [Fact]
    public async Task A_refused_refresh_ends_the_session_and_one_lost_to_the_network_keeps_it()
    {
        // Tokens shorter than the refresh margin: every token asked for is refreshed first.
        var shortLived = new StandIn { Settings = ["--Stub:AccessTokenSeconds=30"] };
        // This server is separate from the shared fixture, so the test starts it here and disposes
        // of it itself, and that disposal is what makes it unreachable further down.
        await shortLived.InitializeAsync();
        // Both providers below use this directory, so they load the same stored session.
        var data = server.NewDataDirectory();
        using var sp = shortLived.Services(data);
        var auth = await shortLived.SignedInAsync(sp);
        using (var other = shortLived.Services(data))
        {
            // The same stored session, signed out from another start.
            var same = other.GetRequiredService<AuthService>();
            Assert.Equal(StartupAuth.Authenticated, await same.StartOnlineSessionAsync());
            // Logging out from the other start ends the shared session on the server, so the first
            // provider's next refresh is refused.
            await same.LogoutAsync();
        }
        // A refused refresh gives no token and also ends the session in this provider.
        Assert.Null(await auth.GetValidAccessTokenAsync());
        Assert.False(auth.IsAuthenticated);

        // Signing in again on the same provider restores a working session.
        await shortLived.SignedInAsync(sp);
        Assert.NotNull(await auth.GetValidAccessTokenAsync());
        await shortLived.DisposeAsync();
        // With the server gone, the refresh fails on the network: there is no token, but the
        // session and its session.json file are kept for a later try.
        Assert.Null(await auth.GetValidAccessTokenAsync());
        Assert.True(auth.IsAuthenticated);
        Assert.True(File.Exists(Path.Combine(data, "session.json")));
    }

    [Fact]
    public async Task Sign_in_reports_wrong_password_and_unconfirmed_e_mail()
    {
        using var sp = server.Services();
        var auth = sp.GetRequiredService<AuthService>();
        var email = StandIn.NewEmail();
        await auth.SignUpAsync(email, StandIn.Password);

        // Before confirmation, sign-in fails with a result that the static helper classifies as an
        // unconfirmed e-mail.
        var unconfirmed = Assert.IsType<AuthResult.Failure>(await auth.LoginAsync(email, StandIn.Password));
        Assert.True(AuthService.IsEmailNotConfirmed(unconfirmed));

        await auth.ConfirmSignUpAsync(email, await server.CodeAsync(email, "signup"));
        var wrong = Assert.IsType<AuthResult.Failure>(await auth.LoginAsync(email, "not-the-password"));
        // After confirmation a wrong password gives invalid_credentials, which the same helper
        // does not count as an unconfirmed e-mail.
        Assert.Equal("invalid_credentials", wrong.Code);
        Assert.False(AuthService.IsEmailNotConfirmed(wrong));
    }

    [Fact]
    public async Task Password_reset_password_change_and_e_mail_change()
    {
        using var sp = server.Services();
        var auth = await server.SignedInAsync(sp);
        var email = auth.Current!.Email;

        Assert.IsType<CloudResult.Ok>(await auth.StartPasswordResetAsync(email));
        // The recovery code completes the reset with a new password, and the sign-in that follows
        // proves the new password is in place.
        Assert.IsType<CloudResult.Ok>(await auth.CompletePasswordResetAsync(email, await server.CodeAsync(email, "recovery"), "reset-pass-2"));
        Assert.IsType<AuthResult.Success>(await auth.LoginAsync(email, "reset-pass-2"));

        // A password change checks the current password first; a wrong one fails with code
        // current_password and changes nothing.
        Assert.Equal("current_password", Assert.IsType<CloudResult.Failure>(await auth.ChangePasswordAsync("wrong-pass", "changed-3")).Code);
        Assert.IsType<CloudResult.Ok>(await auth.ChangePasswordAsync("reset-pass-2", "changed-3"));

        var newEmail = StandIn.NewEmail();
        Assert.IsType<CloudResult.Ok>(await auth.ChangeEmailAsync(newEmail));
        // The change is confirmed with the code sent under the old address, kind email_change,
        // after which Current shows the new address and sign-in works with it.
        Assert.IsType<CloudResult.Ok>(await auth.ConfirmEmailChangeAsync(newEmail, await server.CodeAsync(email, "email_change")));
        Assert.Equal(newEmail, auth.Current!.Email);
        Assert.IsType<AuthResult.Success>(await auth.LoginAsync(newEmail, "changed-3"));
    }

    [Fact]
    public async Task Sign_up_checks_the_attribution_code_first()
    {
        using var sp = server.Services();
        var auth = sp.GetRequiredService<AuthService>();
        // An unknown attribution code refuses the whole sign-up with AttributionUnknown, before
        // any account is made.
        var refused = Assert.IsType<AuthResult.Failure>(await auth.SignUpAsync(StandIn.NewEmail(), StandIn.Password, "NO-SUCH-CODE"));
        Assert.Equal(AuthService.AttributionUnknown, refused.Code);

        string code;
        // A real code comes from another signed-in account's data export. Checking it gives Valid
        // with a positive discount, and a sign-up using it goes on to e-mail confirmation.
        using (var other = server.Services())
        {
            await server.SignedInAsync(other);
            code = await StandIn.ReferralCodeAsync(other);
        }
        var valid = Assert.IsType<AttributionCheck.Valid>(await auth.CheckAttributionCodeAsync(code));
        Assert.True(valid.DiscountPercent > 0);
        Assert.IsType<AuthResult.EmailConfirmationRequired>(await auth.SignUpAsync(StandIn.NewEmail(), StandIn.Password, code));
    }
}
