namespace MelraNo.Core.Hands;

/// <summary>Il codice ISO e il simbolo di ogni <see cref="Currency"/>.</summary>
public static class Currencies
{
    public static string Code(Currency currency) => currency switch
    {
        Currency.Eur => "EUR",
        Currency.Usd => "USD",
        _ => "XXX",
    };

    public static string Symbol(Currency currency) => currency switch
    {
        Currency.Eur => "€",
        Currency.Usd => "$",
        _ => "¤",
    };

    /// <summary>La valuta di un codice ISO (senza distinzione di maiuscole); <c>null</c> se sconosciuto.</summary>
    public static Currency? FromCode(string? code) => code?.Trim().ToUpperInvariant() switch
    {
        "EUR" => Currency.Eur,
        "USD" => Currency.Usd,
        _ => null,
    };
}
