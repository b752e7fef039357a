/*
 * Turns the local database into in-memory snapshots for sync: opponent counters per format, hero
 * counters per format and big-blind level, player notes, and the bankroll movement and snapshot
 * logs. Each public read method holds the database gate scope for its whole run and queries the
 * shared connection. The private helpers take no gate, so they must be called from inside one of
 * those scopes. Hero counters are kept only for hero ids that match a configured account nickname,
 * found by matching the config against the distinct hero_player_id values on hands. Query rows are
 * buffered in memory first, then grouped with ordinal string comparison into per-player counter
 * dictionaries keyed by metric code.
 */
using MelraNo.Core.Hands;
using MelraNo.Core.Players;
using MelraNo.Core.Sync;

namespace MelraNo.Data;

/// <summary>Read-only feed of the local counter snapshot for sync.</summary>
public sealed class SyncReadRepository : ISyncSnapshotSource
{
    /// <summary>
    /// Supplies both the Gate used for scoping and the Connection every query runs on; this class
    /// only reads through it.
    /// </summary>
    private readonly PokerDatabase _db;

    public SyncReadRepository(PokerDatabase db) => _db = db;

    public IReadOnlyList<SyncContextSnapshot> ReadCounterContexts()
    {
        // One gate scope covers both passes, because neither helper enters the gate itself.
        using var gate = _db.Gate.EnterScope();
        var result = new List<SyncContextSnapshot>();

        // Opponent contexts fill the list first and hero contexts follow. Each format that parses
        // yields exactly one opponent snapshot.
        foreach (var (format, players) in ReadOpponentsByFormat())
        {
            result.Add(new SyncContextSnapshot(
                ContextKey.ForOpponents(format), players));
        }

        // Each (format, bb_cents) pair is a separate hero context. Pairs left with no recognised
        // hero are already dropped by the helper.
        foreach (var (format, bb, players) in ReadHeroesByFormatAndLevel())
        {
            result.Add(new SyncContextSnapshot(
                ContextKey.ForHero(format, bb), players));
        }

        return result;
    }

    /// <summary>
    /// Hero identity source for the pull: the account nicknames configured locally
    /// plus every distinct <c>hero_player_id</c> already present on local hands.
    /// </summary>
    public IReadOnlySet<string> ReadHeroPlayerKeys()
    {
        using var gate = _db.Gate.EnterScope();
        // The set uses ordinal comparison, so a configured id that already appears on hands is not
        // added twice. For example, hands holding id A plus config ids A and B give {A, B}.
        var keys = ReadHandHeroKeys();
        foreach (var (platform, nickname) in new AppConfig(_db).GetAccountNicknames())
        {
            keys.Add(PlayerId.Of(platform, nickname));
        }

        return keys;
    }

    public IReadOnlyList<CloudNote> ReadLocalNotes()
    {
        using var gate = _db.Gate.EnterScope();
        var notes = new List<CloudNote>();
        using var cmd = _db.Connection.CreateCommand();
        // Only rows with a note timestamp are returned. The note itself may still be null, and
        // such a row is sent with a null note.
        cmd.CommandText = """
            SELECT platform_code, nickname_norm, nickname_raw, note, note_updated_at
            FROM players_local
            WHERE note_updated_at IS NOT NULL
            ORDER BY id
            """;
        using var reader = cmd.ExecuteReader();
        while (reader.Read())
        {
            notes.Add(new CloudNote(
                reader.GetString(0),
                reader.GetString(1),
                reader.GetString(2),
                reader.IsDBNull(3) ? null : reader.GetString(3),
                reader.IsDBNull(4) ? null : reader.GetString(4)));
        }

        return notes;
    }

    /// <summary>
    /// Full unfiltered bankroll movement log (id ASC — append order).
    /// </summary>
    public IReadOnlyList<BankrollMovementRow> ReadBankrollMovements()
    {
        using var gate = _db.Gate.EnterScope();
        var rows = new List<BankrollMovementRow>();
        using var cmd = _db.Connection.CreateCommand();
        // There is no filter on deleted_at, so soft-deleted movements are returned too, carrying
        // their deleted_at value.
        cmd.CommandText = """
            SELECT id, platform_code, movement_type, amount_cents, currency, occurred_at, note,
                   created_at, updated_at, deleted_at
            FROM bankroll_movements
            ORDER BY id
            """;
        using var reader = cmd.ExecuteReader();
        while (reader.Read())
        {
            // Amounts are read as whole cents in a long. Only note and deleted_at are treated as
            // nullable.
            rows.Add(new BankrollMovementRow(
                reader.GetString(0),
                reader.GetString(1),
                reader.GetString(2),
                reader.GetInt64(3),
                reader.GetString(4),
                reader.GetString(5),
                reader.IsDBNull(6) ? null : reader.GetString(6),
                reader.GetString(7),
                reader.GetString(8),
                reader.IsDBNull(9) ? null : reader.GetString(9)));
        }

        return rows;
    }

    /// <summary>Full bankroll snapshot log (id ASC).</summary>
    public IReadOnlyList<BankrollSnapshotRow> ReadBankrollSnapshots()
    {
        using var gate = _db.Gate.EnterScope();
        var rows = new List<BankrollSnapshotRow>();
        using var cmd = _db.Connection.CreateCommand();
        // As with movements, soft-deleted snapshots are included, and balance is in whole cents.
        cmd.CommandText = """
            SELECT id, platform_code, balance_cents, snapshot_at, note, created_at, updated_at, deleted_at
            FROM bankroll_snapshots
            ORDER BY id
            """;
        using var reader = cmd.ExecuteReader();
        while (reader.Read())
        {
            rows.Add(new BankrollSnapshotRow(
                reader.GetString(0),
                reader.GetString(1),
                reader.GetInt64(2),
                reader.GetString(3),
                reader.IsDBNull(4) ? null : reader.GetString(4),
                reader.GetString(5),
                reader.GetString(6),
                reader.IsDBNull(7) ? null : reader.GetString(7)));
        }

        return rows;
    }

    /// <summary>
    /// Configured account nicknames whose stable id is present as a
    /// hero_player_id on local hands.
    /// </summary>
    private List<(string PlatformCode, string Nickname, string NicknameNorm)>
        HeroIdentities()
    {
        // This runs without taking the gate, so the caller must already hold it.
        var heroKeys = ReadHandHeroKeys();
        var result = new List<(string PlatformCode, string Nickname, string NicknameNorm)>();
        foreach (var (platform, nickname) in new AppConfig(_db).GetAccountNicknames())
        {
            var heroId = PlayerId.Of(platform, nickname);
            // A configured account with no hands yet is skipped. For example, if the config lists
            // accounts on two platforms but hands carry only the first id, one identity is
            // returned.
            if (heroKeys.Contains(heroId))
            {
                result.Add((platform, nickname, PlayerId.Normalize(nickname)));
            }
        }

        return result;
    }

    private HashSet<string> ReadHandHeroKeys()
    {
        var set = new HashSet<string>(StringComparer.Ordinal);
        using var cmd = _db.Connection.CreateCommand();
        // DISTINCT with the NOT NULL filter means each hero id is read once and GetString never
        // meets a null.
        cmd.CommandText = "SELECT DISTINCT hero_player_id FROM hands WHERE hero_player_id IS NOT NULL";
        using var reader = cmd.ExecuteReader();
        while (reader.Read())
        {
            set.Add(reader.GetString(0));
        }

        return set;
    }

    private List<(HandFormat Format, List<SyncPlayer> Players)> ReadOpponentsByFormat()
    {
        var rows = new List<(string Format, string PlayerPk, string? Platform, string Raw, string Norm,
            string? Note, string Metric, long Num, long Den)>();
        // The command and reader are disposed before any grouping starts, so the LINQ work below
        // runs with no open reader.
        using (var cmd = _db.Connection.CreateCommand())
        {
            cmd.CommandText = """
                SELECT oc.format, pl.id, pl.platform_code, pl.nickname_raw, pl.nickname_norm, pl.note,
                       oc.metric_code, oc.num, oc.den
                FROM opponent_format_counters oc JOIN players_local pl ON pl.id = oc.player_id
                ORDER BY oc.format, pl.id, oc.metric_code
                """;
            using var reader = cmd.ExecuteReader();
            while (reader.Read())
            {
                rows.Add((reader.GetString(0), reader.GetString(1),
                    reader.IsDBNull(2) ? null : reader.GetString(2),
                    reader.GetString(3), reader.GetString(4),
                    reader.IsDBNull(5) ? null : reader.GetString(5),
                    reader.GetString(6), reader.GetInt64(7), reader.GetInt64(8)));
            }
        }

        var result = new List<(HandFormat, List<SyncPlayer>)>();
        // GroupBy keeps first-appearance order, so formats come out in the query's ORDER BY order.
        // A format string that HandFormat.TryParse rejects drops all of its rows.
        foreach (var byFormat in rows.GroupBy(r => r.Format, StringComparer.Ordinal))
        {
            if (!HandFormat.TryParse(byFormat.Key, out var format))
            {
                continue;
            }

            var players = byFormat
                .GroupBy(r => r.PlayerPk, StringComparer.Ordinal)
                .Select(g =>
                {
                    // The joined player columns repeat on every counter row, so the first row
                    // supplies identity and note. The false flag marks the player as not a hero.
                    var first = g.First();
                    return new SyncPlayer(
                        first.Platform, first.Raw, first.Norm, false, first.Note,
                        Counters(g.Select(x => (x.Metric, x.Num, x.Den))));
                })
                .ToList();
            result.Add((format, players));
        }

        return result;
    }

    private List<(HandFormat Format, int BbCents, List<SyncPlayer> Players)>
        ReadHeroesByFormatAndLevel()
    {
        // Keys are rebuilt with the same PlayerId.Of used for hands. If two configured accounts
        // produce the same id, ToDictionary throws.
        var byHeroId = HeroIdentities()
            .ToDictionary(
                h => PlayerId.Of(h.PlatformCode, h.Nickname),
                StringComparer.Ordinal);

        var rows = new List<(string Format, int BbCents, string HeroPlayerId, string Metric, long Num, long Den)>();
        using (var cmd = _db.Connection.CreateCommand())
        {
            cmd.CommandText = """
                SELECT format, bb_cents, hero_player_id, metric_code, num, den
                FROM hero_format_counters
                ORDER BY format, bb_cents, hero_player_id, metric_code
                """;
            using var reader = cmd.ExecuteReader();
            while (reader.Read())
            {
                rows.Add((reader.GetString(0), reader.GetInt32(1), reader.GetString(2),
                    reader.GetString(3), reader.GetInt64(4), reader.GetInt64(5)));
            }
        }

        var result = new List<(HandFormat, int, List<SyncPlayer>)>();
        // The tuple key compares its string part with default string equality, which is ordinal,
        // matching the explicit ordinal grouping elsewhere.
        foreach (var byContext in rows.GroupBy(r => (r.Format, r.BbCents)))
        {
            if (!HandFormat.TryParse(byContext.Key.Format, out var format))
            {
                continue;
            }

            var players = new List<SyncPlayer>();
            foreach (var byHero in byContext.GroupBy(r => r.HeroPlayerId, StringComparer.Ordinal))
            {
                // Counter rows whose hero id matches no configured account are ignored.
                if (!byHeroId.TryGetValue(byHero.Key, out var hero))
                {
                    continue;
                }

                // The snapshot takes the configured nickname as the raw name, is flagged as hero,
                // and carries no note.
                players.Add(new SyncPlayer(
                    hero.PlatformCode, hero.Nickname, hero.NicknameNorm,
                    true, null,
                    Counters(byHero.Select(x => (x.Metric, x.Num, x.Den)))));
            }

            // A context whose heroes were all filtered out is left out rather than sent empty.
            if (players.Count > 0)
            {
                result.Add((format, byContext.Key.BbCents, players));
            }
        }

        return result;
    }

    /// <summary>
    /// Maps metric code to a num/den counter. For example, rows (m1, 12, 40) and (m2, 8, 40) become
    /// {m1: 12/40, m2: 8/40}. A repeated metric code within one player's rows makes ToDictionary
    /// throw.
    /// </summary>
    private static Dictionary<string, SyncCounter> Counters(
        IEnumerable<(string Metric, long Num, long Den)> rows)
        => rows.ToDictionary(
            x => x.Metric,
            x => new SyncCounter(x.Num, x.Den),
            StringComparer.Ordinal);
}
