using System.Text.Json;

namespace MelraNo.Core.Ai;

/// <summary>La coda delle richieste in attesa come JSON; un testo assente o illeggibile è una coda vuota.</summary>
public static class PendingAnalysisFormat
{
    public static IReadOnlyList<PendingAnalysisRequest> Parse(string? json)
    {
        if (string.IsNullOrWhiteSpace(json)) return [];
        try
        {
            return JsonSerializer.Deserialize<List<PendingAnalysisRequest>>(json)?.Where(p => p is not null).ToList() ?? [];
        }
        catch (JsonException)
        {
            return [];
        }
    }

    public static string Serialize(IEnumerable<PendingAnalysisRequest> pending) => JsonSerializer.Serialize(pending.ToList());
}
