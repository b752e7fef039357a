using MelraNo.Core.Localization;

namespace MelraNo.Core.Privacy;

/// <summary>
/// Indirizzi pubblici dell'informativa privacy, dei Termini e dell'avviso ai giocatori, in italiano e in inglese.
/// </summary>
public static class LegalSite
{
    public const string PrivacyUrlIt = "https://ixtetro.com/privacy";
    public const string TermsUrlIt = "https://ixtetro.com/termini";

    /// <summary>
    /// L'àncora della sezione dei Termini sulle analisi illimitate.
    /// </summary>
    public const string UnlimitedTermsAnchorIt = "analisi-illimitate";

    /// <summary>
    /// Concatenated at compile time, so changing the anchor or the base URL also changes this
    /// constant.
    /// </summary>
    public const string UnlimitedTermsUrlIt = TermsUrlIt + "#" + UnlimitedTermsAnchorIt;

    /// <summary>Avviso ai giocatori, che deve restare reperibile.</summary>
    public const string PlayersNoticeUrlIt = "https://ixtetro.com/giocatori";

    public const string PrivacyUrlEn = "https://ixtetro.com/en/privacy";
    public const string TermsUrlEn = "https://ixtetro.com/en/terms";

    /// <summary>L'àncora della stessa sezione nella versione inglese.</summary>
    public const string UnlimitedTermsAnchorEn = "unlimited-analyses";

    public const string UnlimitedTermsUrlEn = TermsUrlEn + "#" + UnlimitedTermsAnchorEn;
    public const string PlayersNoticeUrlEn = "https://ixtetro.com/en/players";

    /// <summary>
    /// Data dei Termini in vigore.
    /// </summary>
    public const string TermsVersion = "2026-10-12";

    /// <summary>Analisi e mani della prova gratuita.</summary>
    public const int TrialAnalyses = 30;

    public const int TrialHands = 1500;

    /// <summary>
    /// Every language other than Italian falls back to the English pages.
    /// </summary>
    private static bool IsItalian(UiLanguage language) => language is UiLanguage.Italian;
    public static string PrivacyUrlFor(UiLanguage language) => IsItalian(language) ? PrivacyUrlIt : PrivacyUrlEn;
    public static string TermsUrlFor(UiLanguage language) => IsItalian(language) ? TermsUrlIt : TermsUrlEn;
    public static string UnlimitedTermsUrlFor(UiLanguage language) => IsItalian(language) ? UnlimitedTermsUrlIt : UnlimitedTermsUrlEn;
    public static string PlayersNoticeUrlFor(UiLanguage language) => IsItalian(language) ? PlayersNoticeUrlIt : PlayersNoticeUrlEn;
}
