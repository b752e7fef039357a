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
}
