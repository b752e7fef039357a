using System.Globalization;
using MelraNo.Core.Hands;
using MelraNo.Core.Localization;

namespace MelraNo.Ui.Localization;

/// <summary>
/// Display names for hand formats. <see cref="HandFormat.Label"/> is not translated itself; it only
/// supplies the localization key, and the table size is substituted into the translated text.
/// </summary>
public static class FormatNames
{
    public static string Tables(ILocalizer l, HandFormat format) => Name(l, format, "tables");
    public static string Short(ILocalizer l, HandFormat format) => Name(l, format, "short");
    public static string NoThresholds(ILocalizer l, HandFormat format) =>
        string.Format(CultureInfo.InvariantCulture, l["stats.no_thresholds"], Tables(l, format));

    private static string Name(ILocalizer l, HandFormat format, string form)
    {
        var leaf = format.Label;
        // The label must contain a dot, or the range throws. Its last segment is dropped: label
        // "a.b.c" with form "short" gives "format.a.b.short".
        var resource = "format." + leaf[..leaf.LastIndexOf('.')] + "." + form;
        // The translated text takes the table size as {0}, formatted in invariant culture.
        return string.Format(CultureInfo.InvariantCulture, l[resource], format.TableSize);
    }
}
