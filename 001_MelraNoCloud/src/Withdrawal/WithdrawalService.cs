using MelraNo.Cloud.Auth;
using MelraNo.Cloud.Accounts;
using MelraNo.Core.Notifications;
using MelraNo.Core.Subscriptions;

namespace MelraNo.Cloud.Withdrawal;

/// <summary>
/// Recesso dall'acquisto e chiusura dell'account.
///
/// <para>Quando il contratto chiede la prova forte la sessione locale non basta: si ridice la
/// password. Se l'esito è la chiusura dell'account, se ne registra l'avviso e si esce dalla
/// sessione.</para>
/// </summary>
public sealed class WithdrawalService
{
    private readonly AuthService _auth;
    private readonly IWithdrawalClient _api;
    private readonly AccountClosureNotice _closure;

    public WithdrawalService(AuthService auth, IWithdrawalClient api,
        AccountClosureNotice closure)
    {
        _auth = auth;
        _api = api;
        _closure = closure;
    }

    /// <summary>La situazione di oggi: acquisto e chiusura.</summary>
    public async Task<WithdrawalListResult> ListAsync(CancellationToken ct = default)
    {
        var token = await _auth.GetValidAccessTokenAsync(ct).ConfigureAwait(false);
        return token is null
            ? new WithdrawalListResult.Failure("no_session", "Sessione assente.")
            : await _api.GetAsync(token, ct).ConfigureAwait(false);
    }

    /// <summary>
    /// Manda il recesso. <paramref name="name"/> è il nome scritto nel modulo: può essere vuoto
    /// dove il tipo di contratto non lo richiede.
    /// </summary>
    public async Task<WithdrawalSubmitResult> SubmitAsync(WithdrawalContract contract, string? name,
        string? password, CancellationToken ct = default)
    {
        var clean = WithdrawalMailComposer.CleanName(name);
        // A blank name is accepted when the contract kind does not require one; the cleaned name,
        // not the raw one, is sent.
        if (clean.Length == 0 && WithdrawalWindow.NameRequired(contract.Kind))
        {
            return new WithdrawalSubmitResult.Failure("name_required", "Serve il nome di chi recede.");
        }

        string token;
        if (contract.ProofRequired)
        {
            // La sessione non basta: va detta anche la password.
            if (string.IsNullOrEmpty(password))
            {
                return new WithdrawalSubmitResult.Failure("password_required", "Serve la password per confermare.");
            }

            var auth = await _auth.ReauthenticateAsync(password, ct).ConfigureAwait(false);
            // A ReauthenticateAsync result that is neither a network failure nor "no_session"
            // reports "wrong_password", including unknown failure codes.
            if (auth is not AuthResult.Success success)
            {
                // Rete giù o sessione finita: dirlo chiaramente, non accusare la password.
                if (auth is AuthResult.Failure { Code: var code } &&
                    (AuthService.IsNetworkError(code) || code == "no_session"))
                {
                    return new WithdrawalSubmitResult.Failure(code, ((AuthResult.Failure)auth).Message);
                }
                return new WithdrawalSubmitResult.Failure("wrong_password", "Password non corretta.");
            }

            token = success.Session.AccessToken;
        }
        else
        {
            var current = await _auth.GetValidAccessTokenAsync(ct).ConfigureAwait(false);
            if (current is null)
            {
                return new WithdrawalSubmitResult.Failure("no_session", "Sessione assente.");
            }

            token = current;
        }

        var result = await _api.SubmitAsync(token, contract.Kind, contract.Reference, clean, ct)
            .ConfigureAwait(false);

        // Account in chiusura: si registra l'avviso di chiusura e si esce dalla sessione.
        if (result is WithdrawalSubmitResult.Ok ok && ok.Effect == "account_closing")
        {
            // The closure notice is written before logout, while the current session still holds
            // the email; after logout the address may be gone.
            _closure.SetWithdrawal(
                AsUtcOffset(ok.SubmittedAtUtc),
                ok.PurgeAfterUtc is { } p ? AsUtcOffset(p) : null,
                _auth.Current?.Email);
            // Logout runs only for an Ok whose Effect is exactly "account_closing"; any other
            // effect, a refusal or a failure keeps the session.
            await _auth.LogoutAsync(ct).ConfigureAwait(false);
        }
        return result;
    }

    /// <summary>
    /// SpecifyKind relabels the value as UTC without shifting it, so a server time with Unspecified
    /// kind gets offset zero rather than the local offset.
    /// </summary>
    private static DateTimeOffset AsUtcOffset(DateTime utc) =>
        new(DateTime.SpecifyKind(utc, DateTimeKind.Utc));
}
