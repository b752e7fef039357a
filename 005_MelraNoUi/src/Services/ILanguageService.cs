using MelraNo.Core.Localization;

namespace MelraNo.Ui.Services;

/// <summary>
/// Owns the UI language and the set of languages on offer.
/// </summary>
public interface ILanguageService
{
    /// <summary>
    /// Changes go through Set, which also persists the choice.
    /// </summary>
    UiLanguage Current { get; }
    IReadOnlyList<UiLanguage> Available { get; }

    /// <summary>Persists and applies the language.</summary>
    void Set(UiLanguage language);
}
