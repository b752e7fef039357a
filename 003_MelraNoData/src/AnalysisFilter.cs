using MelraNo.Core.Hands;

namespace MelraNo.Data;

/// <summary>
/// Optional filters for analysis queries. Null fields impose no restriction.
/// Hero is taken from the context, which is already scoped to one site.
/// </summary>
public sealed record AnalysisFilter(
    DateOnly? From = null,
    DateOnly? To = null,
    string? Nl = null,
    string? Platform = null,
    HandFormat? Format = null,
    Currency? Currency = null);
