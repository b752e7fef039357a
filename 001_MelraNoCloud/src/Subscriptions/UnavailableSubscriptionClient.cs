/*
 * Implements ISubscriptionClient with no backend and no state. Each method ignores its arguments
 * and returns an already completed task holding the Failure case of its own result type. All of
 * them share one code and message, so callers take their normal error path for plans, checkout,
 * plan changes, billing, receipts and referrals alike. A cancelled token still yields Failure
 * rather than a cancelled task, and no I/O happens.
 */
using System.Net.Http;
using System.Net.Http.Json;
using System.Threading;
using System.Threading.Tasks;
using MelraNo.Cloud.Analysis;


namespace MelraNo.Cloud.Subscriptions;

/// <summary>
/// Client senza backend. Risponde sempre con Failure, così l'interfaccia
/// degrada come quando il backend è irraggiungibile davvero, invece di
/// simulare successi.
/// </summary>
public sealed class UnavailableSubscriptionClient : ISubscriptionClient
{
    /// <summary>
    /// "no_backend" differs from the export client's "unavailable", so code that matches on failure
    /// codes must recognise both.
    /// </summary>
    private const string Code = "no_backend";
    private const string Message = "Nessun backend configurato per questo ambiente.";

    /// <summary>
    /// A null token is accepted here as in the interface, and the result is still Failure, never a
    /// plan list.
    /// </summary>
    public Task<PlansResult> GetPlansAsync(string? accessToken, CancellationToken ct = default) =>
        Task.FromResult<PlansResult>(new PlansResult.Failure(Code, Message));

    public Task<EntitlementReadResult> GetEntitlementAsync(string accessToken, CancellationToken ct = default) =>
        Task.FromResult<EntitlementReadResult>(new EntitlementReadResult.Failure(Code, Message));

    /// <summary>
    /// kind, code, period, country and aiCode are all ignored, so no checkout session or link is
    /// ever produced.
    /// </summary>
    public Task<CheckoutResult> CreateCheckoutAsync(string accessToken, string kind, string code, string period, string country, string? aiCode = null, CancellationToken ct = default) =>
        Task.FromResult<CheckoutResult>(new CheckoutResult.Failure(Code, Message));

    public Task<CheckoutResult> CreateCardUpdateAsync(string accessToken, CancellationToken ct = default) =>
        Task.FromResult<CheckoutResult>(new CheckoutResult.Failure(Code, Message));

    public Task<ChangePlanResult> ChangePlanAsync(string accessToken, string code, CancellationToken ct = default) =>
        Task.FromResult<ChangePlanResult>(new ChangePlanResult.Failure(Code, Message));

    public Task<ChangePlanResult> CancelPendingChangeAsync(string accessToken, CancellationToken ct = default) =>
        Task.FromResult<ChangePlanResult>(new ChangePlanResult.Failure(Code, Message));

    public Task<ChangePlanPreviewResult> PreviewChangePlanAsync(string accessToken, string code, CancellationToken ct = default) =>
        Task.FromResult<ChangePlanPreviewResult>(new ChangePlanPreviewResult.Failure(Code, Message));

    /// <summary>
    /// Any quoteId, including one from a real preview, is rejected the same way.
    /// </summary>
    public Task<ChangePlanConfirmResult> ConfirmChangePlanAsync(string accessToken, string quoteId, CancellationToken ct = default) =>
        Task.FromResult<ChangePlanConfirmResult>(new ChangePlanConfirmResult.Failure(Code, Message));

    public Task<ResyncResult> ResyncAsync(string accessToken, CancellationToken ct = default) =>
        Task.FromResult<ResyncResult>(new ResyncResult.Failure(Code, Message));

    public Task<BillingSummaryResult> GetBillingSummaryAsync(string accessToken, CancellationToken ct = default) =>
        Task.FromResult<BillingSummaryResult>(new BillingSummaryResult.Failure(Code, Message));

    public Task<BillingProfileResult> SaveBillingProfileAsync(string accessToken, BillingProfileInput input, CancellationToken ct = default) =>
        Task.FromResult<BillingProfileResult>(new BillingProfileResult.Failure(Code, Message));

    public Task<CancelSubscriptionResult> CancelSubscriptionAsync(string accessToken, CancellationToken ct = default) =>
        Task.FromResult<CancelSubscriptionResult>(new CancelSubscriptionResult.Failure(Code, Message));

    public Task<ReactivateSubscriptionResult> ReactivateSubscriptionAsync(string accessToken, CancellationToken ct = default) =>
        Task.FromResult<ReactivateSubscriptionResult>(new ReactivateSubscriptionResult.Failure(Code, Message));

    public Task<ReceiptsResult> GetReceiptsAsync(string accessToken, CancellationToken ct = default) =>
        Task.FromResult<ReceiptsResult>(new ReceiptsResult.Failure(Code, Message));

    /// <summary>
    /// No referral code is ever accepted: the Ok case with an outcome is never returned.
    /// </summary>
    public Task<ReferralCodeResult> ResolveReferralCodeAsync(string accessToken, string code, CancellationToken ct = default) =>
        Task.FromResult<ReferralCodeResult>(new ReferralCodeResult.Failure(Code, Message));
}
