namespace MelraNo.Core.Players;

/// <summary>Il giudizio sull'eroe di una mano rispetto al nickname dell'account.</summary>
public enum HeroVerdict
{
    Own, NicknameUnknown, OtherPlayer
}
