namespace MelraNo.Core.Ai;

/// <summary>
/// Uno street come lo vede l'analisi strutturale: se è stato giocato, le sue azioni, il piatto
/// all'inizio, se l'eroe era ancora in mano, chi agisce dopo l'eroe e chi era già all-in.
/// </summary>
public sealed record StructuralStreet(
    string Street,
    bool Exists,
    IReadOnlyList<StructuralAction> Actions,
    decimal PotAtStart,
    bool HeroInHand,
    IReadOnlyList<string>? AfterHero,
    IReadOnlyList<AllInSince> SilentAllIn)
{
    /// <summary>Uno street giocato senza nessuna azione.</summary>
    public bool IsSilent => Exists && Actions.Count == 0;
}
