using System.Globalization;
using MelraNo.Core.Localization;
using MelraNo.Data;
using MelraNo.Ui.Localization;
using MelraNo.Ui.Services;

namespace MelraNo.App.Host;

/// <summary>
/// The UI language: saved in the account's configuration (applied again at every account switch),
/// applied to the localizer and to the culture (dates and numbers follow the interface language).
/// </summary>
public sealed class LanguageService : ILanguageService
{
    private readonly CatalogLocalizer _localizer;
    private readonly AppConfig _config;

    public LanguageService(CatalogLocalizer localizer, AppConfig config, AccountStore store)
    {
        _localizer = localizer;
        _config = config;
        store.Switched += ApplySaved;
        ApplySaved();
    }

    private void ApplySaved() => Apply(UiLanguages.FromCode(_config.GetLanguageCode()) ?? UiLanguage.Italian);

    public UiLanguage Current => _localizer.Current;

    public IReadOnlyList<UiLanguage> Available => UiLanguages.All;

    public void Set(UiLanguage language)
    {
        _config.SetLanguage(language);
        Apply(language);
    }

    private void Apply(UiLanguage language)
    {
        var culture = CultureInfo.GetCultureInfo(UiLanguages.Code(language));
        CultureInfo.DefaultThreadCurrentCulture = CultureInfo.DefaultThreadCurrentUICulture = culture;
        CultureInfo.CurrentCulture = CultureInfo.CurrentUICulture = culture;
        _localizer.Use(language);
    }
}
