namespace MelraNo.Core.Players;

/// <summary>
/// Le linee dello scarto preflop di un formato: da <see cref="IdealLo"/> a <see cref="AggressiveUpTo"/>
/// è l'ideale, da <see cref="PassiveFrom"/> in su si gioca troppo di call.
/// </summary>
public sealed record GapRules(int IdealLo, int AggressiveUpTo, int PassiveFrom);
