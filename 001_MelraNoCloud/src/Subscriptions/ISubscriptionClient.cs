using System.Net.Http.Json;
using System.Text.Json;
using System.Text.Json.Serialization;

namespace MelraNo.Cloud.Subscriptions;

/// <summary>
/// Client dos fluxos de venda do cloud. Só transporte
/// (<see cref="HttpRequestException"/> propaga, 401 é devolvido) — a tradução de erro é de quem
/// chama, e o soft-fail do levantamento do preço é do PlansCache (uma camada acima).
/// </summary>
public interface ISubscriptionClient
{
    /// <summary>Catálogo + frotas (frota da conta quando autenticado).</summary>
    Task<PlansResult> GetPlansAsync(string accessToken, CancellationToken ct = default);

    /// <summary>Entitlement ao vivo (reconsulta do pagamento bloqueado).</summary>
    Task<EntitlementReadResult> GetEntitlementAsync(string accessToken, CancellationToken ct = default);

    /// <summary>A URL externa do RedeCards; só acompanha os estados do checkout.</summary>
    Task<CheckoutResult> CreateCheckoutAsync(
        string accessToken, string kind, string code, string period, string country, string? aiCode = null, CancellationToken ct = default);

    /// <summary>Troca de cartão/CPF.</summary>
    Task<CheckoutResult> CreateCardUpdateAsync(string accessToken, CancellationToken ct = default);

    /// <summary>Mudança de plano pelo cliente — a transição cross-kind não tem rota.</summary>
    Task<ChangePlanResult> ChangePlanAsync(string accessToken, string code, CancellationToken ct = default);

    /// <summary>Cancela uma mudança cliente-first pendente — só acessa uma pendente.</summary>
    Task<ChangePlanResult> CancelPendingChangeAsync(string accessToken, CancellationToken ct = default);

    /// <summary>Cotação do diff pró-rata (dry-run novo — sem consumir nada).</summary>
    Task<ChangePlanPreviewResult> PreviewChangePlanAsync(string accessToken, string code, CancellationToken ct = default);

    /// <summary>Confirma a cotação exata (obrigatório com desconto).</summary>
    Task<ChangePlanConfirmResult> ConfirmChangePlanAsync(string accessToken, string quoteId, CancellationToken ct = default);

    /// <summary>Resync do cliente.</summary>
    Task<ResyncResult> ResyncAsync(string accessToken, CancellationToken ct = default);

    /// <summary>Grade tipada da frota (seção de billing da UI).</summary>
    Task<BillingSummaryResult> GetBillingSummaryAsync(string accessToken, CancellationToken ct = default);

    /// <summary>Cancelar a assinatura da frota da conta.</summary>
    Task<CancelSubscriptionResult> CancelSubscriptionAsync(string accessToken, CancellationToken ct = default);

    /// <summary>Reverter cancelamento para a frota da conta.</summary>
    Task<ReactivateSubscriptionResult> ReactivateSubscriptionAsync(string accessToken, CancellationToken ct = default);

    /// <summary>Documentos fiscais, sem número de cartão/cheque.</summary>
    Task<ReceiptsResult> GetReceiptsAsync(string accessToken, CancellationToken ct = default);

    /// <summary>Indicação: nome do titular do código antes de assinar. Flag fechada por padrão.</summary>
    Task<ReferralCodeResult> ResolveReferralCodeAsync(string accessToken, string code, CancellationToken ct = default);

    /// <summary>Grava o perfil fiscal que a venda resolveu como Unknown — atualizável conforme decisão.</summary>
    Task<BillingProfileResult> SaveBillingProfileAsync(string accessToken, BillingProfileInput input, CancellationToken ct = default);
}
