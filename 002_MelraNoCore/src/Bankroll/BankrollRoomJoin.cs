namespace MelraNo.Core.Bankroll;

/// <summary>Lega le mani alle sale del bankroll.</summary>
public static class BankrollRoomJoin
{
    /// <summary>
    /// Ogni sorgente di mani va alla sua sola sala; quando più sale hanno la stessa sorgente le mani non
    /// si attribuiscono a nessuna, e quelle sale tornano nel secondo elemento.
    /// </summary>
    public static (IReadOnlyDictionary<HandSource, string>, IReadOnlySet<string>) Resolve(
        IEnumerable<string> rooms, Func<string, HandSource?> sourceOf)
    {
        var map = new Dictionary<HandSource, string>();
        var shared = new HashSet<string>(StringComparer.Ordinal);
        foreach (var group in rooms.Distinct(StringComparer.Ordinal)
                     .Select(r => (Room: r, Source: sourceOf(r)))
                     .Where(x => x.Source is not null)
                     .GroupBy(x => x.Source!.Value))
        {
            var members = group.Select(x => x.Room).ToList();
            if (members.Count == 1) map[group.Key] = members[0];
            else shared.UnionWith(members);
        }
        return (map, shared);
    }
}
