namespace MelraNo.Core.Players;

/// <summary>Il rapporto PFR/VPIP dell'eroe: sotto una linea è passivo, sopra l'altra (con abbastanza PFR) aggressivo.</summary>
public sealed record HeroRelation(double LoosePassiveRatioBelow, double AggressiveRatioAbove, int AggressivePfrFrom);
