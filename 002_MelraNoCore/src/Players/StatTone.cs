namespace MelraNo.Core.Players;

/// <summary>Il colore di una statistica.</summary>
public enum StatTone
{
    None, Green, Red
}
