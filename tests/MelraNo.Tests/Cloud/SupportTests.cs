/*
 * Exercises the support and withdrawal clients against the StandIn server: the per-account daily
 * cap on support messages, and withdrawing from the registration contract, which closes the
 * account. Both tests sign in a fresh account, so the cap count and the closure touch no other
 * test.
 */
using MelraNo.Cloud.Accounts;
using MelraNo.Cloud.Support;
using MelraNo.Cloud.Withdrawal;
using Microsoft.Extensions.DependencyInjection;

namespace MelraNo.Tests.Cloud;

[Collection(StandInCollection.Name)]
public class SupportTests(StandIn server)
{
    [Fact]
    public async Task Support_messages_are_accepted_up_to_the_daily_cap()
    {
        using var sp = server.Services();
        var token = (await (await server.SignedInAsync(sp)).GetValidAccessTokenAsync())!;
        var support = sp.GetRequiredService<ISupportClient>();
        // The same draft is sent each time, so only the number of sends matters to the cap.
        var draft = new SupportDraft("Import", "Il file non si importa.", "import", "1.1.0", "Development", "Linux", "it-IT", null);

        SupportSendResult last = null!;
        // After six sends the last one is expected to be RateLimited, with the count already at
        // the cap and the per-account reason.
        for (var i = 0; i < 6; i++) last = await support.SendAsync(draft, token);
        var limited = Assert.IsType<SupportSendResult.RateLimited>(last);
        Assert.Equal(limited.Cap, limited.Used24h);
        Assert.Equal(SupportSendResult.RateLimited.ReasonAccount, limited.Reason);
        // A bad token is answered with a Failure carrying code unauthorized, not counted as a rate
        // limit.
        Assert.Equal("unauthorized", Assert.IsType<SupportSendResult.Failure>(await support.SendAsync(draft, "not-a-token")).Code);
    }

    [Fact]
    public async Task Withdrawing_from_the_registration_needs_the_password_and_closes_the_account()
    {
        using var sp = server.Services();
        var auth = await server.SignedInAsync(sp);
        var withdrawal = sp.GetRequiredService<WithdrawalService>();
        // The list is for the signed-in address and holds exactly one registration contract, which
        // requires proof, given here as the password.
        var list = Assert.IsType<WithdrawalListResult.Ok>(await withdrawal.ListAsync()).List;
        Assert.Equal(auth.Current!.Email, list.Email);
        var registration = list.Contracts.Single(c => c.Kind == "registration");
        Assert.True(registration.ProofRequired);

        // With a wrong password the withdrawal is refused with wrong_password. With the right one
        // it is accepted as account closing, signs the client out, and leaves a closure notice
        // stamped with the submission time.
        Assert.Equal("wrong_password", Assert.IsType<WithdrawalSubmitResult.Failure>(await withdrawal.SubmitAsync(registration, "", "wrong-pass")).Code);
        var ok = Assert.IsType<WithdrawalSubmitResult.Ok>(await withdrawal.SubmitAsync(registration, "", StandIn.Password));
        Assert.Equal(WithdrawalEffectCodes.AccountClosing, ok.Effect);
        Assert.False(auth.IsAuthenticated);
        Assert.True(sp.GetRequiredService<AccountClosureNotice>().TryConsume(out var notice));
        Assert.NotNull(notice.WithdrawalSubmittedAt);
    }
}
