using System.Text.Json;

namespace MelraNo.Core.Localization;

/// <summary>Un catalogo di traduzioni: oggetto JSON piatto chiave → testo.</summary>
public static class LocalizationCatalog
{
    public static IReadOnlyDictionary<string, string> Parse(string json) =>
        JsonSerializer.Deserialize<Dictionary<string, string>>(json) ?? new Dictionary<string, string>();
}
