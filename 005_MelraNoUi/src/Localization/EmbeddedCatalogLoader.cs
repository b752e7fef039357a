using System.Reflection;
using MelraNo.Core.Localization;

namespace MelraNo.Ui.Localization;

/// <summary>
/// Loads the translation catalogs compiled into the client. Each catalog is found by the suffix of its
/// embedded resource name (<c>.{code}.json</c>), one per entry in <see cref="UiLanguages"/>. A language
/// without a catalog gets an empty one.
/// </summary>
public static class EmbeddedCatalogLoader
{
    /// <summary>
    /// One shared empty catalog is returned for every language that has no embedded resource.
    /// </summary>
    private static readonly IReadOnlyDictionary<string, string> Empty = new Dictionary<string, string>();

    public static IReadOnlyDictionary<UiLanguage, IReadOnlyDictionary<string, string>> LoadAll()
    {
        var assembly = typeof(EmbeddedCatalogLoader).Assembly;
        var result = new Dictionary<UiLanguage, IReadOnlyDictionary<string, string>>();
        // Every language in UiLanguages.All gets an entry, so a lookup by language never misses,
        // even without a catalog.
        foreach (var language in UiLanguages.All)
            result[language] = LoadOne(assembly, language);

        return result;
    }

    private static IReadOnlyDictionary<string, string> LoadOne(Assembly assembly, UiLanguage language)
    {
        // The leading dot stops one code from matching the tail of a longer code.
        var suffix = "." + UiLanguages.Code(language) + ".json";
        // The first matching resource wins if two names share the suffix.
        var name = assembly.GetManifestResourceNames().FirstOrDefault(
            n => n.EndsWith(suffix, StringComparison.OrdinalIgnoreCase));
        if (name is null)
            return Empty;

        using var stream = assembly.GetManifestResourceStream(name);
        if (stream is null)
            return Empty;

        using var reader = new StreamReader(stream);
        return LocalizationCatalog.Parse(reader.ReadToEnd());
    }
}
