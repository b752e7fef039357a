namespace MelraNo.Core.Hands;

/// <summary>Il livello di un tavolo dal grande buio: 0,20 € → <c>NL20</c>.</summary>
public static class StakeLevel
{
    public static string FromBigBlind(decimal bigBlind) =>
        "NL" + Math.Round(bigBlind * 100m, MidpointRounding.AwayFromZero).ToString("0", System.Globalization.CultureInfo.InvariantCulture);
}
