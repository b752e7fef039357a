namespace MelraNo.Core.Hands;

/// <summary>
/// Un importo in centesimi che tiene separate le valute: sommare euro e dollari dà un importo con
/// due parti, mai un numero solo.
/// </summary>
public sealed class Money
{
    private readonly SortedDictionary<Currency, long> _parts;

    private Money(SortedDictionary<Currency, long> parts) => _parts = parts;

    /// <summary>Nessun importo, in nessuna valuta.</summary>
    public static Money Zero { get; } = new(new SortedDictionary<Currency, long>());

    public static Money Of(long cents, Currency currency) => new(new SortedDictionary<Currency, long> { [currency] = cents });

    public static Money Sum(IEnumerable<Money> items) => items.Aggregate(Zero, (a, b) => a + b);

    public static Money operator +(Money a, Money b)
    {
        var parts = new SortedDictionary<Currency, long>(a._parts);
        foreach (var (c, cents) in b._parts) parts[c] = parts.GetValueOrDefault(c) + cents;
        return new Money(parts);
    }

    public static Money operator -(Money a) => new(new SortedDictionary<Currency, long>(a._parts.ToDictionary(p => p.Key, p => -p.Value)));

    /// <summary>Le valute presenti, anche con importo zero.</summary>
    public IReadOnlyList<Currency> PresentCurrencies => _parts.Keys.ToList();

    /// <summary>La valuta dell'importo; <c>null</c> se nessuna o più di una.</summary>
    public Currency? Currency => _parts.Count == 1 ? _parts.Keys.First() : null;

    /// <summary>I centesimi dell'importo; <c>null</c> quando mescola più valute.</summary>
    public long? Cents => _parts.Count switch { 0 => 0, 1 => _parts.Values.First(), _ => null };

    /// <summary>Il segno: quello comune a tutte le parti, 0 se discordi o nulle.</summary>
    public int Sign => _parts.Values.All(v => v > 0) && _parts.Count > 0 ? 1
        : _parts.Values.All(v => v < 0) && _parts.Count > 0 ? -1 : 0;

    /// <summary>La sola parte in <paramref name="currency"/>.</summary>
    public Money In(Currency currency) => Of(_parts.GetValueOrDefault(currency), currency);

    internal IEnumerable<KeyValuePair<Currency, long>> Parts => _parts;
}
