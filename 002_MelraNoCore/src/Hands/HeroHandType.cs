namespace MelraNo.Core.Hands;

/// <summary>Il tipo di mano giocata dall'eroe; persistito per nome.</summary>
public enum HeroHandType
{
    Value, Bluff, SemiBluff, FoldPre, CallDown, Cooler
}
