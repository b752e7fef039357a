/*
 * Reads summed metric counters from SQLite for opponents and for the hero. Each side merges a
 * locally counted table with an external table through UNION ALL before summing. Opponent lookups
 * are keyed by a player id built from platform and nickname. Hero lookups filter by format label
 * and, optionally, by a stake level worked out in code from each row's big blind. HeroFormats uses
 * HeroIn to rank the formats the hero has played.
 */
using MelraNo.Core.Hands;
using MelraNo.Core.Metrics;
using MelraNo.Core.Players;
using Microsoft.Data.Sqlite;

namespace MelraNo.Data;

public sealed class StatsRepository
{
    readonly PokerDatabase _db;
    public StatsRepository(PokerDatabase db) => _db = db;

    /// <summary>
    /// External opponent rows are left out for any player id that appears as a hero in hands, so
    /// the hero's own external numbers never count as an opponent's.
    /// </summary>
    const string OpponentRows = """
        SELECT player_id, format, metric_code, num, den FROM opponent_format_counters
        UNION ALL
        SELECT player_id, format, metric_code, num, den FROM opponent_format_external
        WHERE player_id NOT IN (SELECT DISTINCT hero_player_id FROM hands)
        """;

    const string HeroRows = """
        SELECT hero_player_id, format, bb_cents, metric_code, num, den FROM hero_format_counters
        UNION ALL
        SELECT hero_player_id, format, bb_cents, metric_code, num, den FROM hero_format_external
        """;

    internal const string AllOpponentRows = $"SELECT player_id, format, metric_code, SUM(num), SUM(den) FROM ({OpponentRows}) GROUP BY player_id, format, metric_code";

    public FormatCounters? OpponentIn(string platformCode, string nickname, HandFormat format)
    {
        using var gate = _db.Gate.EnterScope();
        var metrics = ReadCounters(
            $"SELECT metric_code, SUM(num), SUM(den) FROM ({OpponentRows}) " +
            "WHERE player_id = $k AND format = $f GROUP BY metric_code",
            ("$k", PlayerId.Of(platformCode, nickname)), ("$f", format.Label));

        // If neither source has rows, the opponent is unknown for this format and null is returned
        // rather than empty counters.
        return metrics.Count == 0 ? null : new FormatCounters(format, metrics);
    }

    public FormatCounters HeroIn(HandFormat format, string? level = null)
    {
        using var gate = _db.Gate.EnterScope();
        var acc = new Dictionary<string, (long Num, long Den)>(StringComparer.Ordinal);

        using (var cmd = _db.Connection.CreateCommand())
        {
            cmd.CommandText = $"SELECT bb_cents, metric_code, num, den FROM ({HeroRows}) WHERE format = $f";
            cmd.Parameters.Add(new SqliteParameter("$f", format.Label));
            using var reader = cmd.ExecuteReader();
            while (reader.Read())
            {
                // The level filter runs per row after reading, because it converts bb_cents to big
                // blinds first. For example, 50 cents gives 0.5 before StakeLevel.FromBigBlind. A
                // null level keeps every row.
                if (level is not null && LevelOf(reader.GetInt64(0)) != level) continue;
                var code = reader.GetString(1);
                acc.TryGetValue(code, out var sum);
                // Rows for the same metric are summed as long and converted to int only once
                // below. There, checked throws if a total exceeds int range.
                acc[code] = (sum.Num + reader.GetInt64(2), sum.Den + reader.GetInt64(3));
            }
        }

        var metrics = new Dictionary<string, MetricCounter>(StringComparer.Ordinal);
        foreach (var (code, (num, den)) in acc) metrics[code] = new MetricCounter(checked((int)num), checked((int)den));
        return new FormatCounters(format, metrics);
    }

    public IReadOnlyList<(HandFormat Format, int Hands)> HeroFormats(string? level = null)
    {
        using var gate = _db.Gate.EnterScope();
        var labels = new List<string>();
        using (var cmd = _db.Connection.CreateCommand())
        {
            cmd.CommandText = $"SELECT DISTINCT format FROM ({HeroRows}) ORDER BY format";
            using var reader = cmd.ExecuteReader();
            while (reader.Read()) labels.Add(reader.GetString(0));
        }

        var formats = new List<(HandFormat, int)>();
        foreach (var label in labels)
        {
            // Labels that HandFormat cannot parse are skipped. Formats whose hand count from
            // FormatChoice is zero are dropped.
            if (!HandFormat.TryParse(label, out var format)) continue;
            int hands = FormatChoice.Hands(HeroIn(format, level));
            if (hands > 0) formats.Add((format, hands));
        }
        // Formats with the most hands come first. Ties are ordered by label using ordinal
        // comparison, so the order is repeatable.
        return formats.OrderByDescending(x => x.Item2).ThenBy(x => x.Item1.Label, StringComparer.Ordinal).ToList();
    }

    static string LevelOf(long bbCents) => StakeLevel.FromBigBlind(bbCents / 100m);

    internal static IReadOnlyList<FormatCounters> ByFormat(IEnumerable<(string PlayerId, string Format, long Num, long Den)> rows)
    {
        var grouped = new SortedDictionary<string, Dictionary<string, MetricCounter>>(StringComparer.Ordinal);
        foreach (var (playerId, format, num, den) in rows)
        {
            if (!grouped.TryGetValue(playerId, out var metrics)) grouped[playerId] = metrics = new Dictionary<string, MetricCounter>(StringComparer.Ordinal);
            metrics[format] = checked(new MetricCounter((int)num, (int)den));
        }

        var result = new List<FormatCounters>(grouped.Count);
        foreach (var (playerId, metrics) in grouped)
            if (HandFormat.TryParse(playerId, out var format)) result.Add(new FormatCounters(format, metrics));
        return result;
    }

    Dictionary<string, MetricCounter> ReadCounters(string sql, params (string Name, string Value)[] ps)
    {
        var result = new Dictionary<string, MetricCounter>(StringComparer.Ordinal);
        using var cmd = _db.Connection.CreateCommand();
        cmd.CommandText = sql;
        foreach (var (name, value) in ps) cmd.Parameters.Add(new SqliteParameter(name, value));
        using var reader = cmd.ExecuteReader();
        while (reader.Read()) result[reader.GetString(0)] = checked(new MetricCounter((int)reader.GetInt64(1), (int)reader.GetInt64(2)));
        return result;
    }
}
