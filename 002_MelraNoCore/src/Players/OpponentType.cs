namespace MelraNo.Core.Players;

/// <summary>Il tipo di un avversario dal suo VPIP e PFR.</summary>
public enum OpponentType
{
    Tag, Lag, Fish, Nit, Lp, Maniac
}
