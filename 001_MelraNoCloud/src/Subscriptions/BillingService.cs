using MelraNo.Cloud.Auth;

namespace MelraNo.Cloud.Subscriptions;

/// <summary>
/// Operazioni di owner sull'abbonamento, lato app: checkout, aggiornamento carta, cambio
/// piano, riepilogo, disdetta, ricevute e profilo di fatturazione, sempre col token di
/// sessione valido. Senza sessione ogni operazione restituisce l'esito di errore
/// <c>no_session</c>.
/// </summary>
public sealed class BillingService
{
    /// <summary>Tipi di "risorsa" messi in checkout.</summary>
    public const string KindSubscription = "subscription";
    /// <summary>
    /// Both kinds are passed unchanged as the kind argument of StartCheckoutAsync; this class does
    /// no other check on kind.
    /// </summary>
    public const string KindTopUp = "topup";

    /// <summary>
    /// Every remote call goes through this client; this class only adds the session token in front
    /// of the arguments.
    /// </summary>
    private readonly ISubscriptionClient client;
    private readonly AuthService auth;

    /// <summary>Nuova istanza (client e servizio di autenticazione iniettati).</summary>
    public BillingService(ISubscriptionClient client, AuthService auth)
    {
        this.client = client;
        this.auth = auth;
    }

    /// <summary>
    /// Avvia il checkout per la risorsa <paramref name="kind"/>. <paramref name="aiCode"/>
    /// è opzionale.
    /// </summary>
    public async Task<CheckoutResult> StartCheckoutAsync(
        string kind,
        string? code,
        string period,
        string? country,
        string? aiCode = null,
        CancellationToken ct = default)
    {
        // Each call asks the auth service for a token; the check is repeated in every method, so a
        // new operation must keep the same null check and return the no_session failure of its own
        // result type.
        string? token = await auth.GetValidAccessTokenAsync(ct).ConfigureAwait(false);
        if (token is null)
        {
            // A missing session gives a Failure result instead of an exception, and the client is
            // never called, so no request goes out without a token.
            return new CheckoutResult.Failure("no_session", "Sessione assente.");
        }

        // Code, country and aiCode may be null and go through as they are; this class does not
        // validate or normalize them.
        return await client.CreateCheckoutAsync(token, kind, code, period, country, aiCode, ct)
            .ConfigureAwait(false);
    }

    /// <summary>
    /// Avvia l'aggiornamento della carta.
    /// </summary>
    public async Task<CheckoutResult> StartCardUpdateAsync(CancellationToken ct = default)
    {
        // The card update goes through a checkout, so it returns the same CheckoutResult type as
        // StartCheckoutAsync.
        string? token = await auth.GetValidAccessTokenAsync(ct).ConfigureAwait(false);
        if (token is null)
        {
            return new CheckoutResult.Failure("no_session", "Sessione assente.");
        }

        return await client.CreateCardUpdateAsync(token, ct).ConfigureAwait(false);
    }

    /// <summary>
    /// Cambio piano dentro l'abbonamento in vigore. <paramref name="code"/> è il codice piano.
    /// </summary>
    public async Task<ChangePlanResult> ChangePlanAsync(string code, CancellationToken ct = default)
    {
        string? token = await auth.GetValidAccessTokenAsync(ct).ConfigureAwait(false);
        if (token is null)
        {
            // The no_session failure is built with the same code and message in every method, so
            // callers can match on the code for any result type.
            return new ChangePlanResult.Failure("no_session", "Sessione assente.");
        }

        return await client.ChangePlanAsync(token, code, ct).ConfigureAwait(false);
    }

    /// <summary>
    /// Annulla il cambio piano in coda.
    /// </summary>
    public async Task<ChangePlanResult> CancelPendingChangeAsync(CancellationToken ct = default)
    {
        string? token = await auth.GetValidAccessTokenAsync(ct).ConfigureAwait(false);
        if (token is null)
        {
            return new ChangePlanResult.Failure("no_session", "Sessione assente.");
        }

        return await client.CancelPendingChangeAsync(token, ct).ConfigureAwait(false);
    }

    /// <summary>
    /// Anteprima del cambio piano, da mostrare prima di confermare.
    /// </summary>
    public async Task<ChangePlanPreviewResult> PreviewChangePlanAsync(
        string code,
        CancellationToken ct = default)
    {
        // The preview returns the quote that ConfirmChangePlanAsync takes by quoteId, so the
        // preview must run before the confirmation.
        string? token = await auth.GetValidAccessTokenAsync(ct).ConfigureAwait(false);
        if (token is null)
        {
            return new ChangePlanPreviewResult.Failure("no_session", "Sessione assente.");
        }

        return await client.PreviewChangePlanAsync(token, code, ct).ConfigureAwait(false);
    }

    /// <summary>
    /// Conferma di un cambio piano anteprimato: applica il preventivo
    /// <paramref name="quoteId"/>.
    /// </summary>
    public async Task<ChangePlanConfirmResult> ConfirmChangePlanAsync(
        string quoteId,
        CancellationToken ct = default)
    {
        // The quoteId is passed unchanged; this class does not check that it comes from a preview
        // made in the same session.
        string? token = await auth.GetValidAccessTokenAsync(ct).ConfigureAwait(false);
        if (token is null)
        {
            return new ChangePlanConfirmResult.Failure("no_session", "Sessione assente.");
        }

        return await client.ConfirmChangePlanAsync(token, quoteId, ct).ConfigureAwait(false);
    }

    /// <summary>
    /// Riallinea lo stato di fatturazione con i dati del server.
    /// </summary>
    public async Task<ResyncResult> ResyncAsync(CancellationToken ct = default)
    {
        string? token = await auth.GetValidAccessTokenAsync(ct).ConfigureAwait(false);
        if (token is null)
        {
            return new ResyncResult.Failure("no_session", "Sessione assente.");
        }

        return await client.ResyncAsync(token, ct).ConfigureAwait(false);
    }

    /// <summary>Riepilogo di fatturazione: piano, carta, fattura.</summary>
    public async Task<BillingSummaryResult> GetSummaryAsync(CancellationToken ct = default)
    {
        string? token = await auth.GetValidAccessTokenAsync(ct).ConfigureAwait(false);
        if (token is null)
        {
            return new BillingSummaryResult.Failure("no_session", "Sessione assente.");
        }

        return await client.GetBillingSummaryAsync(token, ct).ConfigureAwait(false);
    }

    /// <summary>
    /// Disdice l'abbonamento.
    /// </summary>
    public async Task<CancelSubscriptionResult> CancelSubscriptionAsync(CancellationToken ct = default)
    {
        // Cancel and reactivate each need their own fresh token; a session that expires between
        // the two calls makes the second one fail with no_session.
        string? token = await auth.GetValidAccessTokenAsync(ct).ConfigureAwait(false);
        if (token is null)
        {
            return new CancelSubscriptionResult.Failure("no_session", "Sessione assente.");
        }

        return await client.CancelSubscriptionAsync(token, ct).ConfigureAwait(false);
    }

    /// <summary>
    /// Riattiva un abbonamento in cancellazione.
    /// </summary>
    public async Task<ReactivateSubscriptionResult> ReactivateSubscriptionAsync(
        CancellationToken ct = default)
    {
        string? token = await auth.GetValidAccessTokenAsync(ct).ConfigureAwait(false);
        if (token is null)
        {
            return new ReactivateSubscriptionResult.Failure("no_session", "Sessione assente.");
        }

        return await client.ReactivateSubscriptionAsync(token, ct).ConfigureAwait(false);
    }

    /// <summary>
    /// Ricevute di pagamento.
    /// </summary>
    public async Task<ReceiptsResult> GetReceiptsAsync(CancellationToken ct = default)
    {
        string? token = await auth.GetValidAccessTokenAsync(ct).ConfigureAwait(false);
        if (token is null)
        {
            return new ReceiptsResult.Failure("no_session", "Sessione assente.");
        }

        return await client.GetReceiptsAsync(token, ct).ConfigureAwait(false);
    }

    /// <summary>
    /// Salva l'anagrafica di fatturazione.
    /// </summary>
    public async Task<BillingProfileResult> SaveProfileAsync(
        BillingProfileInput input,
        CancellationToken ct = default)
    {
        // The input is passed to the client as given; this class neither checks the fields nor
        // returns the masked profile itself.
        string? token = await auth.GetValidAccessTokenAsync(ct).ConfigureAwait(false);
        if (token is null)
        {
            return new BillingProfileResult.Failure("no_session", "Sessione assente.");
        }

        return await client.SaveBillingProfileAsync(token, input, ct).ConfigureAwait(false);
    }

    /// <summary>
    /// Risolve un codice referral.
    /// </summary>
    public async Task<ReferralCodeResult> ResolveReferralCodeAsync(
        string code,
        CancellationToken ct = default)
    {
        // Resolving a referral code also needs a session, even though it does not change the
        // subscription.
        string? token = await auth.GetValidAccessTokenAsync(ct).ConfigureAwait(false);
        if (token is null)
        {
            return new ReferralCodeResult.Failure("no_session", "Sessione assente.");
        }

        return await client.ResolveReferralCodeAsync(token, code, ct).ConfigureAwait(false);
    }
}
