/*
 * Composes the contract-confirmation email that a user receives once their registration is
 * confirmed. ToUser first checks its inputs, then derives a single language flag from the locale.
 * That flag selects the subject, the BodyIt or BodyEn text and the Terms attachment, so all three
 * come out in the same language. Each body builds two variable paragraphs (the accepted Terms and
 * the withdrawal period) and puts them into a fixed raw-string template, with dates shown as
 * day/month/year through the Data overloads. Nothing here holds state, so calls can happen in any
 * order.
 */
using System.Globalization;

using MelraNo.Core.Privacy;
using MelraNo.Core.Subscriptions;

namespace MelraNo.Core.Notifications;

/// <summary>
/// The confirmation of the contract on a durable medium, sent when a registration is confirmed.
/// It summarises the trial, the accepted Terms and the right of withdrawal, and attaches the full
/// Terms of Service as a PDF.
/// </summary>
public static class ContractMailComposer
{
    /// <param name="locale">
    /// The user's locale. Any value that does not start with "it" composes the English version.
    /// </param>
    public static EmailMessage ToUser(
        LegalIdentity legal,
        string userEmail,
        string locale,
        ContractMailComposer.AcceptedTerms? accepted,
        DateTimeOffset? registrationConfirmedAt,
        TermsDocument terms)
    {
        // The identity check runs before the terms null check, so when both inputs are bad the
        // caller gets InvalidOperationException, not ArgumentNullException. The identity supplies
        // the reply-to address, the contact lines and the signature, so an incomplete one stops
        // the mail from being built.
        if (!legal.IsComplete)
            throw new InvalidOperationException(
                "Identita' del titolare incompleta: l'email di conferma non si compone.");
        // terms is used only for the attachment at the end, so this check makes a missing document
        // fail before any text is built.
        ArgumentNullException.ThrowIfNull(terms);

        // A single flag keeps the subject, the body and the attached PDF in one language. For
        // example, "IT-it" and "it" give Italian, while "en-GB", an empty string and null all give
        // English.
        bool italy = IsItalian(locale);
        // The fixed subject still goes through the sanitizer, which would fold any control
        // characters and cut it at 200 characters. The attachment list always holds exactly one
        // file, the current Terms in the chosen language.
        return new EmailMessage(
            To: userEmail,
            Subject: EmailHeaderSanitizer.Subject(italy
                ? "PokerImprove - conferma della registrazione e riepilogo del contratto"
                : "PokerImprove - registration confirmed and contract summary"),
            Body: italy ? BodyIt(legal, accepted, registrationConfirmedAt) : BodyEn(legal, accepted, registrationConfirmedAt),
            ReplyTo: legal.PrivacyEmail,
            Attachments: [terms.Current(italy)]);
    }

    /// <summary>
    /// True when the locale starts with "it"; every other locale gets the English text.
    /// </summary>
    public static bool IsItalian(string locale)
        => !string.IsNullOrWhiteSpace(locale)
          && locale.StartsWith("it", StringComparison.OrdinalIgnoreCase);

    /// <param name="a">
    /// The Terms version the user accepted and when; <c>null</c> when no acceptance is known.
    /// </param>
    /// <param name="confirmedAt"><c>null</c> when the confirmation time is unknown: the text then
    /// omits the last day of the withdrawal period.</param>
    private static string BodyIt(LegalIdentity l, ContractMailComposer.AcceptedTerms? a, DateTimeOffset? confirmedAt)
    {
        // There are three cases. With no known acceptance, the text only states that the Terms are
        // attached and published. If the accepted version equals the hard-coded in-force version,
        // the attachment is described as the accepted text. Any other version, including one in a
        // different format since the comparison is an exact string match, says that the attachment
        // is the in-force version and names its date.
        string accepted = a is null
            ? $"I Termini di servizio in vigore sono allegati per intero a questo messaggio, in PDF ({TermsDocument.FileName(true)}), e pubblicati su {MailText.Address("https://app.example/termini")}."
            : $"Ha accettato i Termini di servizio nella versione del {Data(a.Version)}, il {ItalianTime.DateAndTime(a.AcceptedAt, true)}.\n"
              + (a.Version == "2026-10-12"
                  ? $"Il testo integrale è allegato a questo messaggio, in PDF ({TermsDocument.FileName(true)}), ed è pubblicato su {MailText.Address("https://app.example/termini")}."
                  : $"In allegato a questo messaggio, in PDF ({TermsDocument.FileName(true)}), trova il testo integrale della versione in vigore, del {Data("2026-10-12")}, pubblicato su {MailText.Address("https://app.example/termini")}.");
        // With a confirmation time, the last day comes from WithdrawalWindow.LastDay on the UTC
        // instant, so the user's offset does not shift the input. Without one, the sentence sends
        // the user to the App's withdrawal function for the last day instead of printing a date.
        string withdrawal = confirmedAt is { } c
            ? $"Può recedere entro 14 giorni dalla conferma della registrazione, cioè fino al {Data(WithdrawalWindow.LastDay(c.UtcDateTime))} compreso, senza indicarne il motivo, con la funzione di recesso dell'App ({WithdrawalMailComposer.AppFunctionPath(true)}) oppure scrivendo a {l.PrivacyEmail}."
            : $"Può recedere entro 14 giorni dalla conferma della registrazione, senza indicarne il motivo, con la funzione di recesso dell'App ({WithdrawalMailComposer.AppFunctionPath(true)}), che indica anche l'ultimo giorno utile, oppure scrivendo a {l.PrivacyEmail}.";

        // This is a raw interpolated string: the indentation of the closing quotes is removed from
        // every line, and single braces are interpolation holes. The blank lines between sections
        // therefore reach the mail exactly as written.
        return $"""
            Gentile utente,

            la registrazione a PokerImprove è stata confermata. Questo messaggio è la conferma del contratto su supporto durevole (art. 51 del Codice del consumo): riepiloga ciò che ha accettato e ha in allegato, in PDF, il testo integrale dei Termini di servizio. Le consigliamo di conservarlo insieme all'allegato.

            CHE COSA HA ATTIVATO
            Un periodo di prova gratuito di un mese dell'applicazione PokerImprove, con accesso completo alle funzioni entro due limiti, che valgono per tutta la prova: 30 analisi con intelligenza artificiale e {TrialHandsIt} mani importate. Raggiunto il numero di mani, le mani nuove non vengono più importate finché non sottoscrive un abbonamento; quelle già importate restano consultabili. Non è richiesto alcun pagamento e nessun abbonamento si attiva da solo: durante la prova o al suo termine potrà scegliere se sottoscrivere uno dei piani pubblicati nell'App, e se si abbona durante la prova, la prova finisce in quel momento.

            I TERMINI E L'INFORMATIVA
            {accepted}
            Informativa sulla privacy: {MailText.Address("https://app.example/privacy")}
            Per sicurezza, digiti gli indirizzi nel browser invece di cliccare su collegamenti ricevuti per email.

            DIRITTO DI RECESSO
            {withdrawal} Il modulo di recesso tipo è nei Termini, al punto 6. La prova è gratuita: il recesso non comporta alcun costo. Con il recesso l'account si chiude e i dati sui nostri server sono eliminati definitivamente dopo 30 giorni, tranne alcune prove che la legge ci chiede di conservare per 10 anni (l'accettazione dei Termini, le dichiarazioni di recesso e le prove dei pagamenti), elencate al punto 4 dell'informativa.

            DURATA E DISDETTA
            Il rapporto dura finché l'account esiste; può chiuderlo in qualunque momento dall'App ({AppMenuPath.DeleteAccount(true)}).

            Per qualsiasi domanda: {l.PrivacyEmail}.

            PokerImprove support team

            {MailText.Signature(l, true)}
            """;
    }

    /// <summary>
    /// This is the English counterpart of BodyIt, sentence for sentence, with the same three Terms
    /// cases and two withdrawal cases. A change to one body's wording or logic needs the same
    /// change in the other, or the two languages will say different things.
    /// </summary>
    private static string BodyEn(LegalIdentity l, ContractMailComposer.AcceptedTerms? a, DateTimeOffset? confirmedAt)
    {
        // The English text links to the English pages and names the file from
        // TermsDocument.FileName(false), which should match the attachment chosen in ToUser for
        // the same flag.
        string accepted = a is null
            ? $"The Terms of Service in force are attached to this message in full, as a PDF ({TermsDocument.FileName(false)}), and published at {MailText.Address("https://app.example/en/terms")}."
            : $"You accepted the Terms of Service, version dated {Data(a.Version)}, on {ItalianTime.DateAndTime(a.AcceptedAt, false)}.\n"
              + (a.Version == "2026-10-12"
                  ? $"The full text is attached to this message as a PDF ({TermsDocument.FileName(false)}) and is published at {MailText.Address("https://app.example/en/terms")}."
                  : $"Attached to this message, as a PDF ({TermsDocument.FileName(false)}), you will find the full text of the version in force, dated {Data("2026-10-12")}, published at {MailText.Address("https://app.example/en/terms")}.");
        string withdrawal = confirmedAt is { } c
            ? $"You may withdraw within 14 days of the confirmation of your registration, that is up to and including {Data(WithdrawalWindow.LastDay(c.UtcDateTime))}, without giving any reason, with the App's withdrawal function ({WithdrawalMailComposer.AppFunctionPath(false)}) or by writing to {l.PrivacyEmail}."
            : $"You may withdraw within 14 days of the confirmation of your registration, without giving any reason, with the App's withdrawal function ({WithdrawalMailComposer.AppFunctionPath(false)}), which also shows the last day, or by writing to {l.PrivacyEmail}.";

        // This template has the same sections in the same order as the Italian one, and the
        // English signature comes from MailText.Signature with false.
        return $"""
            Dear user,

            your PokerImprove registration has been confirmed. This message is the confirmation of the contract on a durable medium (Article 51 of the Italian Consumer Code): it summarises what you accepted and has the full text of the Terms of Service attached as a PDF. Please keep it together with the attachment.

            WHAT YOU ACTIVATED
            A free one-month trial of the PokerImprove application, with full access to its features within two limits, which apply for the whole trial: 30 AI analyses and {TrialHandsEn} imported hands. Once the number of hands is reached, new hands are no longer imported until you take out a subscription; the hands already imported remain available. No payment is required and no subscription starts by itself: during the trial or at its end you may choose one of the plans published in the App, and if you subscribe during the trial, the trial ends at that moment.

            TERMS AND PRIVACY POLICY
            {accepted}
            Privacy policy: {MailText.Address("https://app.example/en/privacy")}
            For your safety, type the addresses into your browser instead of clicking links received by email.

            RIGHT OF WITHDRAWAL
            {withdrawal} The model withdrawal form is in the Terms, section 6. The trial is free: withdrawing costs nothing. With the withdrawal your account is closed and the data on our servers are permanently erased after 30 days, except for some records the law requires us to keep for 10 years (the acceptance of the Terms, withdrawal statements and proof of payments), listed in section 4 of the privacy policy.

            DURATION AND TERMINATION
            The relationship lasts as long as the account exists; you can close it at any time from the App ({AppMenuPath.DeleteAccount(false)}).

            For any questions: {l.PrivacyEmail}.

            PokerImprove support team

            {MailText.Signature(l, false)}
            """;
    }

    /// <summary>
    /// The input must match "yyyy-MM-dd" exactly, and the parse uses the invariant culture. On
    /// success it is rewritten as day/month/year with zero-padded digits. If parsing fails, the
    /// original string is returned unchanged, so an unexpected version label still appears in the
    /// mail rather than throwing.
    /// </summary>
    private static string Data(string isoDate)
        => DateTime.TryParseExact(isoDate, "yyyy-MM-dd", CultureInfo.InvariantCulture,
               DateTimeStyles.None, out var d)
            ? d.ToString("dd/MM/yyyy", CultureInfo.InvariantCulture) : isoDate;

    /// <summary>
    /// The trial hand cap with the thousands separator of the language: "1.500" in Italian,
    /// "1,500" in English.
    /// </summary>
    private static string TrialHandsIt => Thousands(LegalSite.TrialHands, ".");

    private static string TrialHandsEn => Thousands(LegalSite.TrialHands, ",");

    /// <summary>
    /// "N0" prints no decimals and groups digits in threes using the supplied separator. For
    /// example, 1234567 with "." becomes "1.234.567". The fresh NumberFormatInfo keeps the
    /// invariant defaults for everything else, such as the "-" sign for negatives.
    /// </summary>
    private static string Thousands(int n, string separator)
        => n.ToString("N0", new NumberFormatInfo { NumberGroupSeparator = separator, NumberGroupSizes = [3] });

    /// <summary>
    /// The invariant culture matters here because "/" in a custom format is the culture's date
    /// separator. A current culture that uses another separator would otherwise change the printed
    /// withdrawal date.
    /// </summary>
    private static string Data(DateOnly d) => d.ToString("dd/MM/yyyy", CultureInfo.InvariantCulture);

    /// <summary>
    /// The Terms version the user accepted and the moment of the acceptance.
    /// </summary>
    public sealed record AcceptedTerms(string Version, DateTimeOffset AcceptedAt);
}
