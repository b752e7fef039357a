/*
 * Builds the confirmation email sent to a user after one of three purchases: a paid subscription,
 * a paid change to an active subscription, or an analysis pack. It writes the email in Italian or
 * English and attaches the Terms text. ToUser validates the legal identity, the purchase kind and
 * the terms, picks the language from the locale, and hands the purchase summary to BodyIt or
 * BodyEn. Both bodies build the same sections in the same order from shared helpers. MeasureOf
 * chooses the refund wording, Rinnovo the renewal line, Acknowledged whether the consent paragraph
 * adds the acknowledgement, and the Money and Data overloads format amounts and dates. The class
 * keeps no state: every value comes from the summary and legal identity passed in.
 */
using MelraNo.Core.Privacy;
using MelraNo.Core.Subscriptions;

namespace MelraNo.Core.Notifications;

/// <summary>
/// Conferma su supporto durevole di un acquisto e riepilogo del contratto (art. 51 del Codice del
/// consumo): allega il testo dei Termini, in PDF.
/// </summary>
/// <remarks>
/// Tre tipi di messaggio, da tre acquisti diversi: <see cref="KindSubscription"/> conferma la
/// sottoscrizione a pagamento, eventualmente abbinata a un gradino di analisi; <see cref="KindChange"/>
/// conferma l'integrazione pagata di una sottoscrizione gia' attiva; <see cref="KindPack"/> conferma
/// l'acquisto di un pacchetto di analisi da usare a esaurimento. Le frasi sul recesso seguono la
/// misura di rimborso: intero, se il cliente non ha chiesto che il servizio cominciasse subito,
/// altrimenti ridotto della parte gia' fruita (giorni di servizio, analisi gia' usate, o entrambi).
/// </remarks>
public static class PurchaseMailComposer
{
    /// <summary>
    /// The three kind strings are matched against PurchaseSummary.Kind exactly and
    /// case-sensitively. ToUser rejects any other value, so each switch's default arm stands for
    /// whichever of the three kinds its earlier arms leave out.
    /// </summary>
    public const string KindSubscription = "subscription";
    public const string KindChange = "change";
    public const string KindPack = "pack";

    /// <summary>
    /// Da questa versione del testo accettato in poi chi chiede il servizio subito riconosce di non
    /// avere piu' il diritto di recesso a servizio completamente eseguito, quindi la conferma ne
    /// parla. Per le versioni precedenti la conferma non lo menziona.
    /// </summary>
    public const string AcknowledgementSince = "2026-09-27";

    /// <summary>Misura del rimborso in caso di recesso.</summary>
    private enum RefundMeasure { Full, UnusedAnalyses, Days, Analyses, DaysAndAnalyses }

    /// <summary>
    /// Sceglie la misura su cui costruire la frase del recesso, dal tipo di acquisto e dalla
    /// richiesta di esecuzione immediata: senza di essa (<paramref name="p"/>.ConsentVersion null)
    /// il rimborso e' intero.
    /// </summary>
    private static RefundMeasure MeasureOf(PurchaseSummary p)
    {
        if (p.ConsentVersion is null)
            return RefundMeasure.Full;
        // When the user asked for immediate start, the measure depends on the kind. A pack refunds
        // only its unused analyses. A change refunds by analyses when its monthly credits are
        // known, and by days otherwise. A subscription (the default arm) uses both days and
        // analyses only when it has a tier name and a credit count; a subscription with a tier but
        // no credits, or with no tier, falls back to days.
        return p.Kind switch
        {
            KindPack => RefundMeasure.UnusedAnalyses,
            KindChange => p.AiCredits.HasValue ? RefundMeasure.Analyses : RefundMeasure.Days,
            _ => p.AiTierName is not null && p.AiCredits.HasValue ? RefundMeasure.DaysAndAnalyses : RefundMeasure.Days,
        };
    }

    /// <param name="terms">
    /// Il testo dei Termini fissato al momento dell'acquisto, allegato in PDF.
    /// </param>
    public static EmailMessage ToUser(LegalIdentity legal, string userEmail, string locale,
        PurchaseSummary p, TermsDocument terms)
    {
        // Senza l'identita' completa del titolare la conferma non si compone.
        if (!legal.IsComplete)
            throw new InvalidOperationException("Identita' del titolare incompleta: l'email di conferma non si compone.");
        // Checked before any text is built. Otherwise an unknown kind would reach the default
        // arms, and the body would word it as a pack while MeasureOf treated it as a subscription.
        if (p.Kind is not (KindSubscription or KindChange or KindPack))
            throw new ArgumentOutOfRangeException(nameof(p), p.Kind, "Tipo di acquisto sconosciuto.");
        // Checked together with the other preconditions, before either body is composed, although
        // the terms are used only for the attachment.
        ArgumentNullException.ThrowIfNull(terms);
        // Any locale that ContractMailComposer.IsItalian does not accept gets the English subject,
        // body and attachment. One flag selects all three, so they always share a language.
        var it = ContractMailComposer.IsItalian(locale);
        // The privacy address is passed as the fourth argument. The attachment list holds one
        // document, the Terms version chosen by the same language flag.
        return new EmailMessage(userEmail,
            // L'oggetto passa dal filtro delle intestazioni.
            EmailHeaderSanitizer.Subject(it ? "PokerImprove - conferma dell'acquisto e riepilogo del contratto" : "PokerImprove - purchase confirmed and contract summary"),
            it ? BodyIt(legal, p) : BodyEn(legal, p),
            legal.PrivacyEmail,
            [terms.Current(it)]);
    }

    /// <summary>
    /// Cinque crediti fanno un'analisi: la conferma conta le analisi intere.
    /// </summary>
    public static long Analyses(long credits) => credits / 5;

    /// <summary>Ultimo giorno per recedere, contato dal pagamento.</summary>
    private static DateOnly LastDay(PurchaseSummary p) => WithdrawalWindow.LastDay(p.OccurredAt.UtcDateTime);

    /// <summary>
    /// La riga sul riconoscimento riguarda i pagamenti fatti a partire dalla versione del testo che
    /// lo prevede; la versione e' confrontata come testo.
    /// </summary>
    private static bool Acknowledged(PurchaseSummary p)
    {
        // Ordinal comparison follows chronological order only while both strings use the
        // fixed-width yyyy-MM-dd form. A null version, meaning no immediate-start request, never
        // counts as acknowledged.
        var v = p.ConsentVersion;
        return v is not null && string.CompareOrdinal(v, AcknowledgementSince) >= 0;
    }

    private static string BodyIt(LegalIdentity l, PurchaseSummary p)
    {
        // Any billing period other than the exact string "annual", null included, is worded as
        // monthly.
        var every = p.BillingPeriod == "annual" ? "anno" : "mese";
        var periodAdjective = p.BillingPeriod == "annual" ? "annuale" : "mensile";
        // A null AiCredits means the tier has no monthly cap, and the wording says so. Otherwise
        // credits are shown as whole analyses, so 12 credits read as 2 and 4 credits as 0.
        var analyses = p.AiCredits is { } q ? $"{Analyses(q)} analisi al mese" : "analisi senza tetto mensile, per uso personale entro le soglie del punto 5 dei Termini";
        string oggi;
        // Only the three known kinds reach this switch, so the default arm is the pack.
        switch (p.Kind)
        {
            case KindSubscription:
                // Whether an AI tier was bought with the subscription decides between the
                // single-contract sentence and the free-tier sentence. Rinnovo then appends the
                // renewal line, or nothing when no recurring price is known.
                oggi = "Abbonamento " + periodAdjective + " a PokerImprove" + (p.AiTierName is not null
                        ? ", con le analisi con intelligenza artificiale del gradino " + p.AiTierNameIn(true) + " (" + analyses + "): comprati insieme, applicazione e analisi formano un solo contratto."
                        : ", con le analisi con intelligenza artificiale del gradino gratuito Bronzo, compreso nell'abbonamento.")
                    + "\nImporto addebitato oggi: " + Money(p, true) + " (IVA inclusa)." + Rinnovo(p, every, true);
                break;
            case KindChange:
                // Sottoscrizione gia' attiva: l'importo e' in proporzione ai giorni che restano del
                // periodo gia' pagato; le analisi disponibili subito si citano solo se note.
                oggi = $"Analisi con intelligenza artificiale, gradino {p.AiTierNameIn(true) ?? "-"} ({analyses}), sul Suo abbonamento PokerImprove." +
                    "\nImporto addebitato oggi: " + Money(p, true) + " (IVA inclusa), calcolato in proporzione ai giorni che restano del periodo già pagato." +
                    (p.CreditsNow is { } nowCredits ? $"\nAnalisi disponibili da subito, in aggiunta a quelle già concesse: {Analyses(nowCredits)}." : "") +
                    Rinnovo(p, every, true);
                break;
            default:
                // Pacchetto a blocco: le analisi non sono un abbonamento, quindi non si citano
                // periodicita' e rinnovo; cumula col piano gia' attivo, non lo sostituisce.
                oggi = $"Un pacchetto di {(p.AiCredits is { } pc ? Analyses(pc).ToString(System.Globalization.CultureInfo.InvariantCulture) : "-")} analisi con intelligenza artificiale, senza scadenza, da usare nell'App finché l'abbonamento base è attivo, al termine delle analisi previste dal Suo piano: se per un periodo disdice l'abbonamento non le perde, potrà riusarle quando deciderà di riattivarlo." +
                    "\nImporto addebitato oggi: " + Money(p, true) + " (IVA inclusa).";
                break;
        }
        // The consent paragraph appears only when the user asked for immediate start. Its date is
        // the consent version reformatted as dd/MM/yyyy, or the raw version string if it is not a
        // yyyy-MM-dd date. The acknowledgement clause is added only for versions from
        // AcknowledgementSince onwards.
        var consent = p.ConsentVersion is null ? ""
            : "\n\nLA SUA RICHIESTA\nAl momento del pagamento ha chiesto che il servizio cominci subito, prima della scadenza dei 14 giorni previsti per il recesso, accettando il testo nella versione del " + Data(p.ConsentVersion)
              + (Acknowledged(p) ? ", e ha riconosciuto che, una volta che il servizio sarà stato interamente eseguito, non avrà più il diritto di recesso" : "")
              + ". È per questo che, se recede, il rimborso è ridotto della quota già fruita, come descritto qui sotto.";
        // The withdrawal consequences depend only on the kind. A subscription ends at once and
        // takes later packs and paid changes with it, and a change rolls back to the previous
        // plan. A pack gets no sentence here because its refund text already says its analyses are
        // removed.
        var carryOver = p.Kind switch
        {
            KindSubscription => (p.AiTierName is not null
                    ? "Il recesso riguarda l'intero acquisto, applicazione e analisi, e chiude subito l'abbonamento"
                    : "Il recesso chiude subito l'abbonamento")
                + ": non si rinnova, l'accesso alle funzioni a pagamento termina e si sciolgono con lui i pacchetti di analisi e i cambi di piano a pagamento fatti mentre è attivo. ",
            KindChange => "Con il recesso l'abbonamento torna al piano che aveva prima del cambio e le analisi del cambio non ancora usate sono tolte dal Suo saldo. ",
            _ => "",
        };
        // Turns the measure from MeasureOf into the refund sentence. The Full case is split by
        // kind because only a pack mentions removing analyses from the balance; the default arm
        // covers Days.
        var refund = MeasureOf(p) switch
        {
            RefundMeasure.Full => p.Kind == KindPack
                ? "Le sarà rimborsato l'intero importo versato per il pacchetto, e le sue analisi saranno tolte dal Suo saldo."
                : "Le sarà rimborsato l'intero importo versato.",
            RefundMeasure.UnusedAnalyses => "Le sarà rimborsato l'importo versato per le analisi del pacchetto non ancora utilizzate, che saranno tolte dal Suo saldo.",
            RefundMeasure.Analyses => "Le sarà rimborsato l'importo versato meno la quota del servizio già fruito, in proporzione alle analisi già usate.",
            RefundMeasure.DaysAndAnalyses => "Le sarà rimborsato l'importo versato meno la quota del servizio già fruito: per l'abbonamento all'applicazione in proporzione ai giorni trascorsi, per le analisi con intelligenza artificiale in proporzione alle analisi già usate.",
            _ => "Le sarà rimborsato l'importo versato meno la quota del servizio già fruito, in proporzione ai giorni trascorsi.",
        };
        // Only a change can be followed by a renewal at the new plan's price, so only a change
        // gets the sentence about refunding that difference.
        var graduatedDays = p.Kind == KindChange ? " Se nel frattempo l'abbonamento si è rinnovato, Le sarà rimborsata con lo stesso criterio anche la differenza pagata col rinnovo per il nuovo piano." : "";
        // Packs neither renew nor get cancelled, so they get the no-expiry sentence instead. The
        // menu paths come from AppMenuPath in the body's language.
        var duration = p.Kind != KindPack
            ? $"L'abbonamento si rinnova automaticamente ogni {every} al prezzo indicato qui sopra per il prossimo rinnovo; le modifiche di prezzo Le sono comunicate almeno 30 giorni prima, e può disdire prima che abbiano effetto. Può disdire in qualunque momento dall'App ({AppMenuPath.CancelRenewal(true)}): l'abbonamento resta attivo fino alla fine del periodo già pagato e non si rinnova. Può anche chiudere l'account dall'App ({AppMenuPath.DeleteAccount(true)})."
            : "Le analisi del pacchetto non scadono e non si rinnovano: si usano finché ci sono, con l'abbonamento base attivo.";
        // Sections are separated by CRLF pairs. The withdrawal deadline is LastDay formatted as
        // dd/MM/yyyy, and the legal identity's privacy address serves as the contact in both the
        // withdrawal line and the questions line.
        return "Gentile utente,\r\n\r\n"
             + "grazie per l'acquisto del " + Data(p.OccurredAt) + ". Questo messaggio è la conferma del contratto su supporto durevole (art. 51 del Codice del consumo): riepiloga ciò che ha acquistato e ha in allegato, in PDF, il testo integrale dei Termini di servizio. Le consigliamo di conservarlo insieme all'allegato. La ricevuta del pagamento arriva a parte da Stripe, che lo gestisce; la fattura elettronica la emettiamo noi, come descritto al punto 5 dei Termini.\r\n\r\n"
             + "CHE COSA HA ACQUISTATO\r\n" + oggi + consent + "\r\n\r\n"
             + "I TERMINI E L'INFORMATIVA\r\n"
             + "Termini di servizio: in allegato a questo messaggio, nel testo integrale, in PDF ("
             + TermsDocument.FileName(true) + "); sono pubblicati anche su " + MailText.Address("https://app.example/termini") + "\r\n"
             + $"Informativa sulla privacy: {MailText.Address("https://app.example/privacy")}\r\n"
             + $"Per sicurezza, digiti gli indirizzi nel browser invece di cliccare su collegamenti ricevuti per email.\r\n\r\n"
             + $"DIRITTO DI RECESSO\r\nPuò recedere entro 14 giorni dall'acquisto, cioè fino al {Data(LastDay(p))} compreso, senza indicarne il motivo, con la funzione di recesso dell'App ({WithdrawalMailComposer.AppFunctionPath(true)}) oppure scrivendo a {l.PrivacyEmail}. " + carryOver + refund + graduatedDays + " Il modulo di recesso tipo è nei Termini, al punto 6.\r\n\r\n"
             + $"DURATA E DISDETTA\r\n{duration}\r\n\r\n"
             + $"Per qualsiasi domanda: {l.PrivacyEmail}.\r\n\r\n"
             + $"PokerImprove support team\r\n\r\n{MailText.Signature(l, true)}";
    }

    /// <summary>
    /// Renewal line shared by both bodies. The it flag picks the language, and every must already
    /// be in that language because it is inserted as given.
    /// </summary>
    private static string Rinnovo(PurchaseSummary p, string every, bool it)
    {
        // Without a recurring price there is no renewal amount to state, so the line is left out
        // entirely.
        if (p.RecurringCents is not { } cents) return "";
        // When no next renewal date is known, the text falls back to the end of the current
        // period.
        var when = p.NextRenewalUtc is { } d ? (it ? "il " + Data(d) : "on " + Data(d))
            : (it ? "alla fine del periodo in corso" : "at the end of the current period");
        // A discounted purchase states the list price as the later renewal amount, because the
        // discount lasts only while the code does. For example, 999 cents in EUR reads as 9,99 EUR
        // in Italian and EUR 9.99 in English.
        if (p.Discounted)
            return it
                ? $"\nProssimo rinnovo: {when}. Il pagamento di oggi comprende lo sconto di un codice: i rinnovi lo applicano finché dura, poi si paga il prezzo di listino, oggi {Money(cents, p.Currency, true)} ogni {every}, finché non disdice."
                : $"\nNext renewal: {when}. Today's payment includes a discount code: renewals apply it while it lasts, then the list price applies, currently {Money(cents, p.Currency, false)} every {every}, until you cancel.";
        return it
            ? $"\nProssimo rinnovo: {when}, {Money(cents, p.Currency, true)} ogni {every}, finché non disdice."
            : $"\nNext renewal: {when}, {Money(cents, p.Currency, false)} every {every}, until you cancel.";
    }

    /// <summary>
    /// English twin of BodyIt, with the same inputs, the same sections and the same helper calls
    /// using the language flag false. Any change to the structure or rules of one body has to be
    /// mirrored in the other.
    /// </summary>
    private static string BodyEn(LegalIdentity l, PurchaseSummary p)
    {
        var every = p.BillingPeriod == "annual" ? "year" : "month";
        var periodAdjective = p.BillingPeriod == "annual" ? "yearly" : "monthly";
        var analyses = p.AiCredits is { } q ? $"{Analyses(q)} analyses per month" : "analyses with no monthly cap, for personal use within the thresholds in section 5 of the Terms";
        string oggi;
        switch (p.Kind)
        {
            case KindSubscription:
                oggi = $"A {periodAdjective} PokerImprove subscription"
                    + (p.AiTierName is not null
                        ? $", with the AI analyses of the {p.AiTierNameIn(false)} tier ({analyses}): bought together, the application and the analyses form a single contract."
                        : ", with the AI analyses of the free Bronze tier included in the subscription.")
                    + "\nAmount charged today: " + Money(p, false) + " (VAT included)." + Rinnovo(p, every, false);
                break;
            case KindChange:
                oggi = $"AI analyses, {p.AiTierNameIn(false) ?? "-"} tier ({analyses}), on your PokerImprove subscription." +
                    "\nAmount charged today: " + Money(p, false) + " (VAT included), pro-rated to the days left in the period already paid." +
                    (p.CreditsNow is { } nowCredits ? $"\nAnalyses available right away, on top of those already granted: {Analyses(nowCredits)}." : "") +
                    Rinnovo(p, every, false);
                break;
            default:
                // The pack size is formatted with the invariant culture, and shows "-" when
                // AiCredits is null.
                oggi = $"A pack of {(p.AiCredits is { } pc ? Analyses(pc).ToString(System.Globalization.CultureInfo.InvariantCulture) : "-")} AI analyses, with no expiry, to use in the App while your base subscription is active, once the analyses included in your plan run out: if you cancel your subscription for a while you do not lose them, and you can use them again when you decide to reactivate it." +
                    "\nAmount charged today: " + Money(p, false) + " (VAT included).";
                break;
        }
        // Dates stay in dd/MM/yyyy form in the English body too, since the Data overloads take no
        // language flag.
        var consent = p.ConsentVersion is null ? ""
            : "\n\nYOUR REQUEST\nWhen paying you asked for the service to start right away, before the end of the 14-day withdrawal period, accepting the text in its version dated " + Data(p.ConsentVersion)
              + (Acknowledged(p) ? ", and you acknowledged that once the service has been fully performed you will no longer have the right of withdrawal" : "")
              + ". This is why, if you withdraw, the refund is reduced by the share already used, as described below.";
        var carryOver = p.Kind switch
        {
            KindSubscription => (p.AiTierName is not null
                    ? "The withdrawal covers the whole purchase, application and analyses, and ends the subscription right away"
                    : "The withdrawal ends the subscription right away")
                + ": it does not renew, access to the paid features stops and the analysis packs and paid plan changes made while it is active end with it. ",
            KindChange => "With the withdrawal the subscription goes back to the plan you had before the change and the unused analyses of the change are removed from your balance. ",
            _ => "",
        };
        var refund = MeasureOf(p) switch
        {
            RefundMeasure.Full => p.Kind == KindPack
                ? "You will be refunded the full amount paid for the pack, and its analyses will be removed from your balance."
                : "You will be refunded the full amount paid.",
            RefundMeasure.UnusedAnalyses => "You will be refunded the amount paid for the analyses of the pack not yet used, which will be removed from your balance.",
            RefundMeasure.Analyses => "You will be refunded the amount paid less the share of the service already used, in proportion to the analyses already used.",
            RefundMeasure.DaysAndAnalyses => "You will be refunded the amount paid less the share of the service already used: for the application subscription in proportion to the days elapsed, for the AI analyses in proportion to the analyses already used.",
            _ => "You will be refunded the amount paid less the share of the service already used, in proportion to the days elapsed.",
        };
        // Same rule as the Italian body: only a change adds the renewal-difference sentence after
        // the refund text.
        var graduatedDays = p.Kind == KindChange ? " If the subscription has renewed in the meantime, you will also be refunded, on the same basis, the difference paid with the renewal for the new plan." : "";
        var duration = p.Kind != KindPack
            ? $"The subscription renews automatically every {every} at the price shown above for the next renewal; any price change is communicated to you at least 30 days in advance, and you can cancel before it takes effect. You can cancel at any time from the App ({AppMenuPath.CancelRenewal(false)}): it stays active until the end of the period already paid and does not renew. You can also close your account from the App ({AppMenuPath.DeleteAccount(false)})."
            : "The analyses of the pack do not expire and do not renew: you use them while they last, with your base subscription active.";
        return "Dear user,\r\n\r\n"
             + "thank you for your purchase on " + Data(p.OccurredAt) + ". This message is the confirmation of the contract on a durable medium (Article 51 of the Italian Consumer Code): it summarises what you bought and has the full text of the Terms of Service attached as a PDF. Please keep it together with the attachment. The payment receipt is sent separately by Stripe, which handles the payment; the electronic invoice is issued by us, as described in section 5 of the Terms.\r\n\r\n"
             + "WHAT YOU BOUGHT\r\n" + oggi + consent + "\r\n\r\n"
             + "TERMS AND PRIVACY POLICY\r\n"
             + "Terms of Service: attached to this message in full, as a PDF ("
             + TermsDocument.FileName(false) + "); they are also published at " + MailText.Address("https://app.example/en/terms") + "\r\n"
             + $"Privacy policy: {MailText.Address("https://app.example/en/privacy")}\r\n"
             + $"For your safety, type the addresses into your browser instead of clicking links received by email.\r\n\r\n"
             + $"RIGHT OF WITHDRAWAL\r\nYou may withdraw within 14 days of the purchase, that is up to and including {Data(LastDay(p))}, without giving any reason, with the App's withdrawal function ({WithdrawalMailComposer.AppFunctionPath(false)}) or by writing to {l.PrivacyEmail}. " + carryOver + refund + graduatedDays + " The model withdrawal form is in the Terms, section 6.\r\n\r\n"
             + $"DURATION AND TERMINATION\r\n{duration}\r\n\r\n"
             + $"For any questions: {l.PrivacyEmail}.\r\n\r\n"
             + $"PokerImprove support team\r\n\r\n{MailText.Signature(l, false)}";
    }

    /// <summary>Importo in centesimi di unita' nella valuta ISO indicata, con separatore del testo.</summary>
    public static string Money(long cents, string currency, bool it)
    {
        // A blank or null currency defaults to EUR. Any other code is only uppercased, not
        // checked.
        var money = string.IsNullOrWhiteSpace(currency) ? "EUR" : currency.ToUpperInvariant();
        // Decimal division keeps the cents exact, so 1234 becomes 12.34 and 5 becomes 0.05. The
        // result always uses a dot and has no thousands grouping.
        var units = ((decimal)cents / 100).ToString("0.00", System.Globalization.CultureInfo.InvariantCulture);
        // Italian swaps the single dot for a comma and puts the code after the amount (12,34 EUR).
        // English puts the code first (EUR 12.34).
        return it ? units.Replace('.', ',') + " " + money : money + " " + units;
    }

    /// <summary>
    /// Formats the amount charged today; renewal amounts go through the long overload with
    /// RecurringCents instead.
    /// </summary>
    private static string Money(PurchaseSummary p, bool it) => Money(p.AmountCents, p.Currency, it);

    /// <summary>
    /// Accepts only the exact yyyy-MM-dd form. Anything else, such as a version label in another
    /// format, is returned unchanged rather than raising an error.
    /// </summary>
    private static string Data(string isoDate) =>
        DateTime.TryParseExact(isoDate, "yyyy-MM-dd", System.Globalization.CultureInfo.InvariantCulture,
            System.Globalization.DateTimeStyles.None, out var d)
            ? d.ToString("dd/MM/yyyy", System.Globalization.CultureInfo.InvariantCulture) : isoDate;

    /// <summary>
    /// Purchase timestamps are formatted by ItalianTime.Date, not by the dd/MM/yyyy pattern the
    /// other overloads use.
    /// </summary>
    private static string Data(DateTimeOffset d) => ItalianTime.Date(d);

    /// <summary>
    /// Used for the last withdrawal day, which WithdrawalWindow derives from the UTC time of the
    /// payment.
    /// </summary>
    private static string Data(DateOnly d) => d.ToString("dd/MM/yyyy", System.Globalization.CultureInfo.InvariantCulture);
}
