using MelraNo.Core.Localization;
using MelraNo.Core.Privacy;

namespace MelraNo.Ui;

/// <summary>Versione corrente della documentazione legale, incorporata nelle pagine omonime.</summary>
public static class LegalTexts
{
    /// <summary>
    /// As a const, this value is compiled into every assembly that uses it.
    /// </summary>
    public const string TermsVersion = "2026-10-12";

    /// <summary>I link rimandano al sito pubblico, nella lingua in uso.</summary>
    public static string PrivacyUrl(UiLanguage language) => LegalSite.PrivacyUrlFor(language);
    public static string TermsUrl(UiLanguage language) => LegalSite.TermsUrlFor(language);
    public static string UnlimitedTermsUrl(UiLanguage language) => LegalSite.UnlimitedTermsUrlFor(language);
    public static string PlayersNoticeUrl(UiLanguage language) => LegalSite.PlayersNoticeUrlFor(language);

    /// <summary>Parti testuali di una riga che contiene il segnaposto "{0}" del link
    /// (es. «Leggi i <link>Termini di Servizio</link>»).
    /// </summary>
    public static (string Before, string After) SplitAroundLink(string line)
    {
        var i = line.IndexOf("{0}", StringComparison.Ordinal);
        // Splits at the first "{0}" only, and 3 is its length: "Leggi i {0}." gives ("Leggi i ",
        // "."). With no marker, the link follows the text, as ("Testo ", "").
        return i >= 0
            ? (line[..i], line[(i + 3)..])
            : (line + " ", "");
    }
}
