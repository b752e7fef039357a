namespace MelraNo.Core.Players;

/// <summary>Le linee con cui si dà un'etichetta all'eroe (nit, maniac, TAG solido) in un formato.</summary>
public sealed record HeroProfileRules(
    int NitVpipBelow,
    int ManiacVpipAbove,
    int ManiacPfrAbove,
    (int Low, int High) SolidVpip,
    double SolidRatioFrom);
