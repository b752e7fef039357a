using System.Threading;
using System.Threading.Tasks;

namespace MelraNo.Cloud.Accounts;

/// <summary>
/// Spina lato client della cancellazione dell'account.
///
/// Non toglie i dati: chiede al server di programmarne la cancellazione.
///
/// Sta dietro un'interfaccia perché la variante reale dipende dal server:
/// <c>ApiAccountDeletionClient</c> mappa lo status dell'API, mentre
/// <c>UnavailableAccountDeletionClient</c> risponde sempre con un fallimento.
/// </summary>
public interface IAccountDeletionClient
{
    /// <summary>
    /// Manda la richiesta.
    ///
    /// <para>
    /// Se la sessione di autenticazione è troppo vecchia, il server risponde
    /// <see cref="AccountDeletionResult.IdentityProofRequired"/> invece di prendere in
    /// carico la cancellazione: serve una riautenticazione. Restituirlo qui, invece di
    /// interpretarlo come un errore, permette al chiamante di rifarla e di riprovare.
    /// </para>
    /// </summary>
    Task<AccountDeletionResult> RequestDeletionAsync(string accessToken, CancellationToken ct = default);
}
