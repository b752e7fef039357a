using MelraNo.Core.Localization;

namespace MelraNo.Ui.Localization;

/// <summary>
/// Ergonomic extensions over <see cref="ILocalizer"/> deliberately kept out of the Core interface.
/// </summary>
public static class LocalizerExtensions
{
    /// <summary>Looks up a tooltip text; an empty key yields an empty string.</summary>
    public static string Tip(this ILocalizer localizer, string key) =>
        string.IsNullOrEmpty(key) ? string.Empty : localizer[key];

    /// <summary>
    /// Substitutes the localized key first, then the format arguments. Substituting into the translated
    /// string — not the key — is what keeps <c>"{0}%"</c> movable within the sentence per language.
    /// </summary>
    public static string Format(this ILocalizer localizer, string key, params IReadOnlyList<object?> args)
    {
        if (string.IsNullOrEmpty(key))
            return string.Empty;

        var format = localizer[key];
        // With no arguments the text is returned as is, so braces in it are never parsed.
        if (args.Count == 0)
            return format;

        var resolved = new object?[args.Count];
        for (var i = 0; i < args.Count; i++)
            resolved[i] = Resolve(localizer, args[i]);

        // This uses the current culture, unlike FormatNames. A placeholder index beyond the
        // arguments throws FormatException.
        return string.Format(format, resolved);
    }

    /// <summary>Renders a <see cref="LocalizedText"/> code with its arguments.</summary>
    public static string Format(this ILocalizer localizer, LocalizedText text) =>
        Format(localizer, text.Code, text.Args);

    /// <summary>
    /// Renders a structured error code as <c>error.{code}</c>, falling back to the given message when
    /// the code is empty or has no translation.
    /// </summary>
    public static string Error(this ILocalizer localizer, string? code, string fallbackMessage = "")
    {
        if (string.IsNullOrEmpty(code))
            return fallbackMessage;

        var key = "error." + code;
        // This relies on the localizer returning the key itself for a missing translation.
        var localized = localizer[key];
        // an unknown code falls back, rather than leaving a raw key on screen
        return localized == key ? fallbackMessage : localized;
    }

    /// <summary>
    /// A nested LocalizedText renders recursively. A LocalizedJoin renders each part and joins them
    /// with its separator. Other arguments pass through unchanged.
    /// </summary>
    private static object? Resolve(ILocalizer localizer, object? arg) => arg switch
    {
        LocalizedText text => Format(localizer, text.Code, text.Args),
        LocalizedJoin list => string.Join(
            list.Separator,
            list.Parts.Select(p => Format(localizer, p.Code, p.Args))),
        _ => arg
    };
}
