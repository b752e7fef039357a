namespace MelraNo.Core.Hands;

/// <summary>Il gioco della mano; ogni valore ha un token in <see cref="HandFormat"/>.</summary>
public enum PokerGame
{
    Nlhe
}
