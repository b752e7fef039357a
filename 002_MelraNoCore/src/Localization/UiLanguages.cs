namespace MelraNo.Core.Localization;

/// <summary>Le lingue dell'interfaccia con il loro codice; solo quelle con un catalogo completo sono selezionabili.</summary>
public static class UiLanguages
{
    public static readonly IReadOnlyList<UiLanguage> All = [UiLanguage.Italian, UiLanguage.English, UiLanguage.Portuguese];

    public static string Code(UiLanguage language) => language switch
    {
        UiLanguage.English => "en",
        UiLanguage.Portuguese => "pt",
        _ => "it",
    };

    /// <summary>La lingua di un codice salvato, o null se il codice è sconosciuto.</summary>
    public static UiLanguage? FromCode(string? code) =>
        All.Cast<UiLanguage?>().FirstOrDefault(l => string.Equals(Code(l!.Value), code, StringComparison.OrdinalIgnoreCase));

    /// <summary>Only the Italian catalog is complete; the others fall back to it.</summary>
    public static bool IsAvailable(UiLanguage language) => language == UiLanguage.Italian;
}
