namespace MelraNo.Core.Players;

/// <summary>Il tono di un consiglio su un avversario: un'occasione, un pericolo, o neutro.</summary>
public enum TipTone
{
    Neutral, Good, Bad
}
