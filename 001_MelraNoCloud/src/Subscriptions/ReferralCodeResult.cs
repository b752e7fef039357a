using System.Net.Http;
using System.Net.Http.Json;
using System.Text.Json;
using MelraNo.Cloud.Analysis;

namespace MelraNo.Cloud.Subscriptions;

/// <summary>
/// Risultato della verifica di un codice referral: accettato con esito e codice,
/// oppure fallito con codice d'errore e messaggio.
/// </summary>
public abstract record ReferralCodeResult
{
    /// <summary>
    /// The private constructor means only the nested Ok and Failure records can derive from this
    /// type, so a switch over them covers every case.
    /// </summary>
    private ReferralCodeResult() { }

    /// <summary>Codice accettato.</summary>
    public sealed record Ok(string Outcome, string Code) : ReferralCodeResult;

    /// <summary>
    /// Failure.Code is an error code, unlike Ok.Code, which carries the referral code itself.
    /// </summary>
    public sealed record Failure(string Code, string Message) : ReferralCodeResult;
}
