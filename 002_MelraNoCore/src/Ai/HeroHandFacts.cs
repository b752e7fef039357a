using MelraNo.Core.Hands;

namespace MelraNo.Core.Ai;

/// <summary>
/// Paar-Situation aus Kartensicht: ein Paar ist tatsächlich notierter
/// Kartenkontext, kein Evaluator-Ergebnis. <paramref name="Rank"/> = Rang des Paars;
/// <paramref name="Pocket"/> = Paar aus beiden Hero-Karten; <paramref name="Kicker"/> ist
/// Hero-Kartenkontext (Beikarte) und null, wenn es keinen gibt.
/// <paramref name="HigherBoardCards"/> = Anzahl der Board-Karten, die höher liegen als das Paar.
/// </summary>
public sealed record HeroPair(int Rank, bool Pocket, int? Kicker, int HigherBoardCards);

/// <summary>
/// Wie Hero zu seiner Hand beiträgt: mit Karten im Kern der Hand
/// (<paramref name="InPoint"/>), als Beikarten (<paramref name="AsKicker"/>)
/// oder gar nicht (Hero plays board).
/// <paramref name="TopKickerRank"/> ist der Rang der höchsten Beikarte, sofern vorhanden.
/// </summary>
public sealed record HeroContribution(int InPoint, int AsKicker, int? TopKickerRank)
{
    /// <summary>
    /// True only when Hero adds no card at all, neither in the core of the hand nor as a kicker;
    /// then the hand is made entirely from the board. A null TopKickerRank alone does not imply
    /// this, since InPoint may still be positive.
    /// </summary>
    public bool PlaysBoard => InPoint == 0 && AsKicker == 0;
}

/// <summary>
/// Beobachtete Kartensituation auf einem einzelnen Board-Zeitpunkt —
/// alles aus Hero-Sicht und aus der vorhandenen Kartenfakten-Engine,
/// noch keine Prosa-Entscheidung (Emphasis-Regeln, Wortwahl).
/// </summary>
public sealed record HeroStreetFacts(
    string Street,
    IReadOnlyList<string> Board,
    HandValue Value,
    HeroPair? Pair,
    int HeroHighRank,
    IReadOnlyList<HeroDraw>? Draws,
    HandValue BestPossible,
    HeroContribution? Contribution = null,
    IReadOnlyList<HandValue>? BeatenBy = null)
{
    /// <summary>Hand-Kategorie von Hero.</summary>
    public HandCategory Category => Value.Category;
}

/// <summary>
/// Per-hand record: the two Hero cards, whether they are suited, and one HeroStreetFacts entry per
/// observed board state, kept in the order given by the caller.
/// </summary>
public sealed record HeroHandFacts(
    string Card1,
    string Card2,
    bool Suited,
    IReadOnlyList<HeroStreetFacts> Streets);
