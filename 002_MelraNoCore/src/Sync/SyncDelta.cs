using MelraNo.Core.Players;

namespace MelraNo.Core.Sync;

/// <summary>
/// I conti della sync dei contatori. Il cloud tiene per ogni device quanto ha già inviato (la
/// baseline) e per ogni contesto il totale di tutti i device: si invia la differenza tra i
/// contatori locali e la baseline, e dal pull entra il totale meno la baseline propria.
/// </summary>
public static class SyncDelta
{
    /// <summary>La chiave di un giocatore, <c>piattaforma|nickname_norm</c> (la stessa di <c>PlayerId.Of</c>).</summary>
    public static string Key(SyncPlayer p) => PlayerId.Of(p.PlatformCode, p.NicknameNorm);

    /// <summary>Righe del cloud raggruppate per giocatore; le piattaforme ignote alla mappa si scartano.</summary>
    public static IReadOnlyList<SyncPlayer> ReshapeBaseline(
        IReadOnlyList<BaselineRow> rows, IReadOnlyDictionary<int, string> platformMap)
    {
        var players = new List<SyncPlayer>();
        foreach (var g in rows.Where(r => platformMap.ContainsKey(r.PlatformId))
                     .GroupBy(r => (Code: platformMap[r.PlatformId], r.NicknameNorm)))
        {
            var counters = g.GroupBy(r => r.Metric, StringComparer.Ordinal)
                .ToDictionary(m => m.Key, m => new SyncCounter(m.Sum(r => r.Num), m.Sum(r => r.Den)), StringComparer.Ordinal);
            players.Add(new SyncPlayer(g.Key.Code, g.First().NicknameRaw, g.Key.NicknameNorm, false, null, counters));
        }
        return players;
    }

    /// <summary>Per ogni giocatore locale, i contatori cambiati rispetto alla baseline; chi non cambia non c'è.</summary>
    public static IReadOnlyList<SyncPlayer> ComputeDeltas(IReadOnlyList<SyncPlayer> players, IReadOnlyList<SyncPlayer> baseline)
        => Subtract(players, baseline);

    /// <summary>Quello che gli altri device hanno aggiunto: il totale del contesto meno la baseline di questo device.</summary>
    public static IReadOnlyList<SyncPlayer> ComputeExternal(IReadOnlyList<SyncPlayer> reference, IReadOnlyList<SyncPlayer> baseline)
        => Subtract(reference, baseline);

    public static PushPayload BuildPayload(string eventId, string deviceId, ContextKey key, IReadOnlyList<SyncPlayer> deltas)
        => new(eventId, deviceId, PushContext.For(key), deltas
            .Select(p => new PushPlayer(p.PlatformCode, p.NicknameRaw, p.NicknameNorm, p.IsHero,
                p.Counters.Select(c => new PushCounter(c.Key, c.Value.Num, c.Value.Den)).ToList(), p.Note))
            .ToList());

    private static IReadOnlyList<SyncPlayer> Subtract(IReadOnlyList<SyncPlayer> from, IReadOnlyList<SyncPlayer> minus)
    {
        var byKey = minus.GroupBy(Key, StringComparer.Ordinal).ToDictionary(g => g.Key, g => g.First(), StringComparer.Ordinal);
        var result = new List<SyncPlayer>();
        foreach (var p in from)
        {
            byKey.TryGetValue(Key(p), out var b);
            var diff = new Dictionary<string, SyncCounter>(StringComparer.Ordinal);
            foreach (var (metric, c) in p.Counters)
            {
                var old = b?.Counters.GetValueOrDefault(metric);
                var d = new SyncCounter(c.Num - (old?.Num ?? 0), c.Den - (old?.Den ?? 0));
                if (d.Num != 0 || d.Den != 0) diff[metric] = d;
            }
            if (diff.Count > 0) result.Add(p with { Counters = diff });
        }
        return result;
    }
}
