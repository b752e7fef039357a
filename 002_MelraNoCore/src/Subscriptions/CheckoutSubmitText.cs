/*
 * Builds the sentence shown beside the payment button by joining fixed Italian and English
 * fragments with single spaces. The locale chooses the language, and mode and period choose the
 * renewal sentence. The accepted-card sentence always follows, and residence decides whether a
 * billing-address sentence is appended.
 */
using MelraNo.Core.Notifications;

namespace MelraNo.Core.Subscriptions;

/// <summary>
/// La frase che resta scritta accanto al bottone di pagamento: il rinnovo,
/// le carte accettate e, per chi non risiede in Italia, l'indirizzo di fatturazione.
/// </summary>
public static class CheckoutSubmitText
{
    public const string ItalianMonthly = "L'abbonamento si rinnova in automatico ogni mese, finché non lo disdici.";

    public const string ItalianAnnual = "L'abbonamento si rinnova in automatico ogni anno, finché non lo disdici.";

    public const string ItalianPack = "Acquisto singolo: nessun rinnovo.";

    public const string ItalianCards = "Si accettano solo carte emesse nello Spazio economico europeo (UE, Islanda, Liechtenstein e Norvegia).";

    public const string EnglishMonthly = "Your subscription renews automatically every month until you cancel.";

    public const string EnglishAnnual = "Your subscription renews automatically every year until you cancel.";

    public const string EnglishPack = "One-time purchase: no renewal.";

    public const string EnglishCards = "Only cards issued in the European Economic Area (EU, Iceland, Liechtenstein and Norway) are accepted.";

    public const string ItalianAddress = "L'indirizzo di fatturazione deve essere nel paese di residenza che hai indicato nell'app.";

    public const string EnglishAddress = "Your billing address must be in the country of residence you entered in the app.";

    public static string For(string locale, string mode, string period, string? residence = null)
    {
        // Only a period equal to "annual" yields the yearly text for a subscription, and any other
        // period yields the monthly one. When mode is not "subscription", this value is not used
        // below.
        var civil = ContractMailComposer.IsItalian(locale)
            ? (mode != "subscription" || period == "annual") ? ItalianAnnual : ItalianMonthly
            : (mode != "subscription" || period == "annual") ? EnglishAnnual : EnglishMonthly;
        var cards = ContractMailComposer.IsItalian(locale) ? ItalianCards : EnglishCards;
        // Any mode other than "subscription" gets the one-time purchase line instead of a renewal
        // line. For example, an English locale, a pack, and residence "FR" give the pack, cards
        // and address sentences. Residence null or "IT" stops after the cards sentence.
        return mode != "subscription"
            ? (ContractMailComposer.IsItalian(locale) ? ItalianPack : EnglishPack) + " " + cards
                + (residence is null || residence == "IT" ? "" :
                    " " + (ContractMailComposer.IsItalian(locale) ? ItalianAddress : EnglishAddress))
            : civil + " " + cards
                + (residence is null || residence == "IT" ? "" :
                    " " + (ContractMailComposer.IsItalian(locale) ? ItalianAddress : EnglishAddress));
    }

    /// <summary>
    /// A card update has no renewal or address part, only the accepted-card sentence in the
    /// locale's language.
    /// </summary>
    public static string ForCardUpdate(string locale)
        => ContractMailComposer.IsItalian(locale)
            ? ItalianCards
            : EnglishCards;
}
