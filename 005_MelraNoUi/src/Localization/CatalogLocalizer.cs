using MelraNo.Core.Localization;

namespace MelraNo.Ui.Localization;

/// <summary>
/// <see cref="ILocalizer"/> over the embedded catalogs: the current language first, then Italian
/// (the reference catalog), then the key itself.
/// </summary>
public sealed class CatalogLocalizer(IReadOnlyDictionary<UiLanguage, IReadOnlyDictionary<string, string>> catalogs, UiLanguage current) : ILocalizer
{
    public UiLanguage Current { get; private set; } = current;

    public event Action? Changed;

    public string this[string key] =>
        Lookup(Current, key) ?? Lookup(UiLanguage.Italian, key) ?? key;

    /// <summary>Switches the language and notifies the subscribers.</summary>
    public void Use(UiLanguage language)
    {
        if (language == Current) return;
        Current = language;
        Changed?.Invoke();
    }

    private string? Lookup(UiLanguage language, string key) =>
        catalogs.TryGetValue(language, out var catalog) && catalog.TryGetValue(key, out var text) ? text : null;
}
