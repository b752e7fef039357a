namespace MelraNo.Core.Ai;

/// <summary>La categoria di un punto, dal più debole al più forte.</summary>
public enum HandCategory
{
    HighCard, Pair, TwoPair, Trips, Straight, Flush, FullHouse, Quads, StraightFlush
}
