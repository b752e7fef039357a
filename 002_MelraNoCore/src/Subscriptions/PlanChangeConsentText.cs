/*
 * Holds the fixed consent wording for an immediate plan change as two constant strings plus a
 * version marker, and picks one by locale. Callers read the chosen text through the locale
 * selector, so the token wording and the email stay identical for the same locale.
 */
using MelraNo.Core.Notifications;

namespace MelraNo.Core.Subscriptions;

/// <summary>
/// The legally-stored “start immediately” request text for an Upgrade-now plan change — one source
/// of truth for the consent-token wording and the start-it-now email, Italian or English.
/// </summary>
public static class PlanChangeConsentText
{
    /// <summary>The version baked into each consent-email token; bump when either string changes.</summary>
    public const string Version = "2026-09-27";

    /// <summary>
    /// Constant concatenation produces one compile-time string; editing any fragment changes the
    /// stored consent wording and should move the version marker.
    /// </summary>
    public const string Italian = "Chiedo che il nuovo piano di analisi con intelligenza artificiale sia attivato subito, prima della scadenza dei 14 giorni previsti per il recesso. " +
        "So che, se recederò entro quei 14 giorni, l'abbonamento tornerà al piano di prima e mi saranno rimborsati " +
        "l'importo pagato oggi e, se nel frattempo l'abbonamento si sarà rinnovato, la differenza pagata col rinnovo " +
        "per il nuovo piano, meno la quota del servizio già fruito, calcolata in proporzione alle analisi già usate " +
        "se il piano ha un numero di analisi al mese, altrimenti ai giorni trascorsi. " +
        "Riconosco che, una volta che il servizio sarà stato interamente eseguito, non avrò più il diritto di recesso. " +
        "Le modalità del recesso sono al punto 6 dei Termini.";

    /// <summary>
    /// English counterpart of the Italian text, carrying the same refund, withdrawal-period and
    /// section references; keep the two in step when either changes.
    /// </summary>
    public const string English = "I ask for the new AI analysis plan to start right away, before the end of the 14-day withdrawal period. " +
        "I understand that if I withdraw within those 14 days my subscription will go back to the previous plan " +
        "and I will be refunded the amount paid today and, if the subscription has renewed in the meantime, the difference " +
        "paid with the renewal for the new plan, less the share of the service already used, calculated in proportion to " +
        "the analyses already used if the plan has a monthly number of analyses, otherwise to the days elapsed. " +
        "I acknowledge that once the service has been fully performed I will no longer have the right of withdrawal. " +
        "How to withdraw is explained in section 6 of the Terms.";

    /// <summary>
    /// English is the default: any locale the Italian check rejects, including unrecognised ones,
    /// gets the English text.
    /// </summary>
    public static string For(string? locale) => ContractMailComposer.IsItalian(locale) ? Italian : English;
}
