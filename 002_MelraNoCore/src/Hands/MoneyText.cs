using System.Globalization;

namespace MelraNo.Core.Hands;

/// <summary>Un <see cref="Money"/> come testo (<c>€12.50</c>); le parti di più valute separate da " / ".</summary>
public static class MoneyText
{
    public static string Plain(Money money) => Join(money, (c, cents) => Amount(c, cents, "0.00"));

    public static string Signed(Money money) => Join(money, (c, cents) => Sign(cents) + Amount(c, Math.Abs(cents), "0.00"));

    /// <summary>Senza centesimi: <c>€500</c>.</summary>
    public static string Whole(Money money) => Join(money, (c, cents) => (cents < 0 ? "-" : "") + Amount(c, Math.Abs(cents), "0"));

    /// <summary>La media per mano, con segno; zero mani danno la media di zero.</summary>
    public static string SignedPerHand(Money money, int hands) => Join(money, (c, cents) =>
    {
        var per = hands > 0 ? (decimal)cents / hands : 0m;
        return Sign(per) + Symbol(c) + (Math.Abs(per) / 100m).ToString("0.00", CultureInfo.InvariantCulture);
    });

    /// <summary>La media con segno di più importi (uno per mano).</summary>
    public static string SignedAverage(IEnumerable<Money> items)
    {
        var list = items.ToList();
        return SignedPerHand(Money.Sum(list), list.Count);
    }

    /// <summary>Il simbolo della valuta dell'importo; quello di default se nessuna o più di una.</summary>
    public static string Symbol(Money money) => Currencies.Symbol(money.Currency ?? default);

    private static string Symbol(Currency c) => Currencies.Symbol(c);

    private static string Amount(Currency c, long cents, string pattern) => Symbol(c) + (cents / 100m).ToString(pattern, CultureInfo.InvariantCulture);

    private static string Sign(decimal v) => v > 0 ? "+" : v < 0 ? "-" : "";

    private static string Join(Money money, Func<Currency, long, string> part)
    {
        var parts = money.Parts.Select(p => part(p.Key, p.Value)).ToList();
        return parts.Count == 0 ? part(default, 0) : string.Join(" / ", parts);
    }
}
