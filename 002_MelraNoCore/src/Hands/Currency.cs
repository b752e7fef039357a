namespace MelraNo.Core.Hands;

/// <summary>La valuta del tavolo.</summary>
public enum Currency
{
    Eur, Usd, Unknown
}
