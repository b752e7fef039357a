using MelraNo.Core.Subscriptions;

namespace MelraNo.Core.Notifications;

/// <summary>
/// Prima del rinnovo automatico, gli iscritti ricevono un'email che ricorda
/// la data del rinnovo, entro quando si può disdire e come farlo.
///
/// Vale sia per l'intero abbonamento sia per la sola linea AI ("ai"): la
/// linea AI si disdice da sé, passando a Bronzo senza perdere l'App.
///
/// I testi sono in Italiano e in Inglese: la lingua è quella dell'account.
/// </summary>
public static class RenewalMailComposer
{
    /// Con quanti giorni di anticipo parte l'avviso.
    public static readonly TimeSpan Advance = TimeSpan.FromDays(30);

    /// Versione del testo.
    public const string Version = "2026-10-05";

    /// Ultimo giorno entro cui si può disdire: il giorno prima dello scadere
    /// del periodo, quello che l'email cita.
    public static DateOnly LastDayToCancel(DateTimeOffset periodEnd) =>
        ItalianTime.Day(periodEnd).AddDays(-1);

    /// Il messaggio pronto all'invio, nella lingua dell'account. La linea AI
    /// va nominata come tale: un testo che parlasse solo di "abbonamento"
    /// nasconderebbe che cosa si rinnova.
    public static EmailMessage ToUser(LegalIdentity legal, string userEmail, string locale, RenewalNotice n)
    {
        // An incomplete owner identity stops composition with an exception, so no renewal notice
        // is ever sent without a full signature.
        if (!legal.IsComplete) throw new InvalidOperationException(
            "Identita' del titolare incompleta: l'avviso di rinnovo non si compone.");

        // Any locale that ContractMailComposer.IsItalian rejects gets the English text.
        var it = ContractMailComposer.IsItalian(locale);
        return new EmailMessage(
            To: userEmail,
            Subject: EmailHeaderSanitizer.Subject(it
                ? $"IxteTro - il Suo abbonamento si rinnova il {Data(n.PeriodEnd)}"
                : $"IxteTro - your subscription renews on {Data(n.PeriodEnd)}"),
            Body: it ? BodyIt(legal, n) : BodyEn(legal, n),
            ReplyTo: legal.PrivacyEmail);
    }

    private static string BodyIt(LegalIdentity l, RenewalNotice n)
    {
        // Only the exact value "ai" selects the AI wording. Any other Line, including null or a
        // different case, is described as the whole subscription.
        var che = n.Line == "ai" ? "abbonamento alle analisi con intelligenza artificiale" + Gradino(n, it: true) : "abbonamento a IxteTro" + Gradino(n, it: true);
        // Only "annual" reads as yearly. Every other value, including empty, is worded as monthly.
        var ogni = n.BillingPeriod == "annual" ? "ogni anno" : "ogni mese";
        // Le indicazioni di disdetta: la linea AI offre anche il passaggio a Bronzo, che tiene l'App.
        var vie = n.Line == "ai"
            ? $"Per non rinnovare solo le analisi con intelligenza artificiale e tenere IxteTro: dall'App,\r\n{AppMenuPath.BackToBronze(italian: true)}. Il Bronzo è il gradino gratuito e il cambio ha effetto dal\r\nrinnovo. Per chiudere invece l'intero abbonamento, applicazione compresa: {AppMenuPath.CancelRenewal(italian: true)}.\r\nOppure scrivendo a {l.PrivacyEmail}."
            : $"Dall'App: {AppMenuPath.CancelRenewal(italian: true)}. La disdetta chiude l'intero abbonamento, comprese\r\nle analisi con intelligenza artificiale, se le ha. Oppure scrivendo a {l.PrivacyEmail}.";

        // The cancellation day is one day before the Italian day of PeriodEnd. For example, a
        // period ending on the 5th (Italian time) gives "fino al 4", inclusive. Lines break with
        // CRLF and are wrapped by hand, so keep the English body in step when editing.
        return
$"Gentile utente,\r\n\r\n" +
$"il Suo {che} si rinnova automaticamente {ogni}, e il prossimo rinnovo è il {Data(n.PeriodEnd)}.\r\n\r\n" +
$"ENTRO QUANDO PUÒ DISDIRE\r\n" +
$"Fino al {Data(LastDayToCancel(n.PeriodEnd))} compreso (ora italiana). Se disdice entro quel giorno,\r\n" +
$"l'abbonamento non si rinnova e resta attivo fino alla fine del periodo già pagato: non perde nulla\r\n" +
$"di ciò che ha già pagato.\r\n\r\n" +
$"COME SI DISDICE\r\n" +
$"{vie}\r\n\r\n" +
$"Le scriviamo perché lo prevede l'art. 65-bis del Codice del consumo. Se non vuole disdire non deve\r\n" +
$"fare nulla: il rinnovo avviene da solo, al prezzo in vigore, che trova nell'App e nel listino sul\r\n" +
$"sito; se il Suo abbonamento ha lo sconto di un codice, i rinnovi lo applicano finché dura. Un\r\n" +
$"eventuale cambio di prezzo Le viene comunicato almeno 30 giorni prima.\r\n\r\n" +
$"Termini di servizio: {MailText.Address("https://subscriptions.example/termini")}\r\n" +
$"Per sicurezza, digiti l'indirizzo nel browser invece di cliccare su collegamenti ricevuti per email.\r\n\r\n" +
$"IxteTro support team\r\n\r\n" + MailText.Signature(l, italian: true);
    }

    /// <summary>
    /// This mirrors BodyIt sentence by sentence, including the CRLF breaks and the "Italian time"
    /// note on the deadline.
    /// </summary>
    private static string BodyEn(LegalIdentity l, RenewalNotice n)
    {
        var what = n.Line == "ai" ? "AI analysis subscription" + Gradino(n, it: false) : "IxteTro subscription" + Gradino(n, it: false);
        var every = n.BillingPeriod == "annual" ? "every year" : "every month";
        var ways = n.Line == "ai"
            ? $"To stop only the AI analyses from renewing and keep IxteTro: in the App,\r\n{AppMenuPath.BackToBronze(italian: false)}. Bronze is the free tier and the change takes effect\r\nfrom the renewal. To end the whole subscription instead, application included: {AppMenuPath.CancelRenewal(italian: false)}.\r\nOr by writing to {l.PrivacyEmail}."
            : $"In the App: {AppMenuPath.CancelRenewal(italian: false)}. Cancelling ends the whole subscription, including\r\nthe AI analyses if you have them. Or by writing to {l.PrivacyEmail}.";

        return
$"Dear user,\r\n\r\n" +
$"your {what} renews automatically {every}, and the next renewal is on {Data(n.PeriodEnd)}.\r\n\r\n" +
$"BY WHEN YOU CAN CANCEL\r\n" +
$"Up to and including {Data(LastDayToCancel(n.PeriodEnd))} (Italian time). If you cancel by that day\r\n" +
$"the subscription does not renew and stays active until the end of the period you have already paid\r\n" +
$"for: you lose nothing you have already paid.\r\n\r\n" +
$"HOW TO CANCEL\r\n" +
$"{ways}\r\n\r\n" +
$"We are writing to you because art. 65-bis of the Italian Consumer Code requires it. If you do not\r\n" +
$"want to cancel you need do nothing: the renewal happens on its own, at the price in force, which you\r\n" +
$"find in the App and in the price list on the site; if your subscription has a discount code, renewals\r\n" +
$"apply it while it lasts. Any price change is communicated to you at least 30 days in advance.\r\n\r\n" +
$"Terms of Service: {MailText.Address("https://subscriptions.example/en/terms")}\r\n" +
$"For your safety, type the address into your browser instead of clicking links received by email.\r\n\r\n" +
$"IxteTro support team\r\n\r\n" + MailText.Signature(l, italian: false);
    }

    // Sotto la linea AI il gradino AI attuale: "gradino AI: Platino" è più
    // chiaro di "analisi con intelligenza artificiale" nel testo condiviso.
    private static string Gradino(RenewalNotice n, bool it)
    {
        // Returns an empty suffix outside the AI line or when the tier is blank, so the phrase
        // falls back to the plain line name.
        if (n.Line != "ai" || string.IsNullOrWhiteSpace(n.Tier)) return "";
        var nome = PlanNames.For(n.Tier, n.Tier, it);
        return it ? $" (gradino {nome})" : $" ({nome} tier)";
    }

    // Le due forme della data: il momento di fine periodo e il giorno di disdetta.
    private static string Data(DateTimeOffset d) => ItalianTime.Date(d);
    /// <summary>
    /// The DateOnly is already an Italian day, so it is only formatted. The invariant culture keeps
    /// day/month/year order and the slashes whatever the thread culture.
    /// </summary>
    private static string Data(DateOnly d) => d.ToString("dd/MM/yyyy", System.Globalization.CultureInfo.InvariantCulture);
}

/// <summary>
/// Il rinnovo da annunciare: la linea ("ai" o l'intero abbonamento), il
/// gradino, il periodo di fatturazione ("annual" o mensile) e la fine del periodo.
/// </summary>
public sealed record RenewalNotice(
    string Line,
    string Tier,
    string BillingPeriod,
    DateTimeOffset PeriodEnd);
