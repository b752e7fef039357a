/*
 * Holds the purchase consent wording in Italian and in English. It picks one of the two through
 * ContractMailComposer.IsItalian, so an Italian locale gets the Italian text and every other
 * locale gets the English one.
 */
using MelraNo.Core.Notifications;

namespace MelraNo.Core.Subscriptions;

/// <summary>
/// Il consenso che il cliente dà al momento di acquistare.
/// Esiste in italiano e in inglese: in italiano per il cliente italiano, in
/// inglese per tutti gli altri.
/// </summary>
public static class CheckoutConsentText
{
    public const int StripeLimit = 1200;

    public const string Version = "2026-09-27";

    /// <summary>
    /// The terms link uses bracket-and-parenthesis link markup. The English constant states the
    /// same clauses, so a change to this wording needs the matching change there to keep both
    /// audiences agreeing to the same terms.
    /// </summary>
    public const string Italian = "Accetto i [Termini di servizio](https://terms-site.example/termini) e chiedo che l'abbonamento, o il pacchetto di analisi, sia attivato subito, prima della scadenza dei 14 giorni previsti per il recesso. So che, se recederò entro quei 14 giorni, mi sarà rimborsato l'importo versato meno la quota del servizio già fruito, calcolata in proporzione ai giorni trascorsi; per i piani con un numero di analisi al mese, in proporzione alle analisi già usate. Per i pacchetti, il rimborso riguarda le analisi non ancora utilizzate. Riconosco che, una volta che il servizio sarà stato interamente eseguito, non avrò più il diritto di recesso. Le modalità del recesso sono al punto 6 dei Termini.";

    public const string English = "I accept the [Terms of Service](https://terms-site.example/en/terms) and ask for the subscription, or the analysis pack, to start right away, before the end of the 14-day withdrawal period. I understand that if I withdraw within those 14 days I will be refunded the amount paid less the share of the service already used, calculated in proportion to the days elapsed; for plans with a monthly number of analyses, in proportion to the analyses already used. For packs, the refund covers the analyses not yet used. I acknowledge that once the service has been fully performed I will no longer have the right of withdrawal. How to withdraw is explained in section 6 of the Terms.";

    /// <summary>
    /// There is no third language: any locale that IsItalian does not accept gets the English text.
    /// </summary>
    public static string For(string locale)
        => ContractMailComposer.IsItalian(locale) ? Italian : English;
}
