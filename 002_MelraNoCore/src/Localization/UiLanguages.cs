namespace MelraNo.Core.Localization;

/// <summary>I codici delle lingue dell'interfaccia.</summary>
public static class UiLanguages
{
    public static string Code(UiLanguage language) => language switch
    {
        UiLanguage.Italian => "it",
        UiLanguage.English => "en",
        UiLanguage.Portuguese => "pt",
        _ => throw new ArgumentOutOfRangeException(nameof(language)),
    };

    public static readonly IReadOnlyList<UiLanguage> All = Enum.GetValues<UiLanguage>();

    /// <summary>La lingua di un codice salvato, o null se il codice è sconosciuto.</summary>
    public static UiLanguage? FromCode(string? code) =>
        All.Where(l => string.Equals(Code(l), code, StringComparison.OrdinalIgnoreCase)).Select(l => (UiLanguage?)l).FirstOrDefault();

    /// <summary>Only the Italian catalog is complete; the others fall back to it.</summary>
    public static bool IsAvailable(UiLanguage language) => language == UiLanguage.Italian;
}
