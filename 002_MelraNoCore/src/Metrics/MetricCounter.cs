namespace MelraNo.Core.Metrics;

/// <summary>Un contatore di statistica: quante volte il giocatore l'ha fatto (Num) su quante ne ha avuto occasione (Opp).</summary>
public sealed record MetricCounter(int Num, int Opp);
