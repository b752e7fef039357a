namespace MelraNo.Core.Ai;

/// <summary>Una richiesta di analisi partita e non ancora conclusa, tenuta per ritrovarla dopo un riavvio.</summary>
public sealed record PendingAnalysisRequest(
    Guid RequestId,
    string Label,
    string HandId,
    string StakeLevel,
    int TableSize,
    DateTimeOffset At,
    string? Origin = null);
