namespace MelraNo.Core.Players;

/// <summary>Quanto un valore dell'eroe sta lontano dal suo obiettivo, dal peggio (Off) al meglio (Ideal): l'ordine conta.</summary>
public enum HeroBand
{
    Off, Far, Wide, Acceptable, Ideal
}
