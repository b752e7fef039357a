using System.Data;
using System.Globalization;
using Microsoft.Data.Sqlite;
using MelraNo.Core.Hands;

namespace MelraNo.Data;

/// <summary>One hand with the hero's holding, for the hand list.</summary>
public sealed record HeroHandRow(
    DateTime Date,
    string Position,
    string Nl,
    string Combo,
    string Cards,
    long NetCents,
    HeroHandType? HandType = null,
    Currency Currency = default)
{
    /// <summary>
    /// Pairs the stored cents with the row's currency, so amounts in different currencies are never
    /// mixed as bare numbers.
    /// </summary>
    public Money Net => Money.Of(NetCents, Currency);
}

/// <summary>One saved hand with the headline result columns.</summary>
public sealed record HeroResultRow(
    DateTime Date,
    string Platform,
    string Nl,
    long BbCents,
    long NetCents,
    bool WentToShowdown,
    string Position,
    HeroHandType? HandType = null,
    HandFormat? Format = null,
    Currency Currency = default)
{
    public Money Net => Money.Of(NetCents, Currency);
}

/// <summary>
/// Reads imported hands back out of the database and clears them (for the full-reset path).
/// </summary>
/// <summary>
/// Takes a PokerDatabase rather than managing the connection itself — the connection is owned elsewhere.
/// </summary>
public sealed class HandsRepository
{
    private readonly PokerDatabase _db;

    public HandsRepository(PokerDatabase db)
    {
        _db = db;
    }

    /// <summary>
    /// Lists the hero's dealt hands for the replay list, one row per hand whose hole cards parse.
    /// </summary>
    public IReadOnlyList<HeroHandRow> ListHeroHands()
    {
        using var gate = _db.Gate.EnterScope();
        var results = new List<HeroHandRow>();
        using (var cmd = _db.Connection.CreateCommand())
        {
            // Only hands with an actual holding; hands the hero folded before the flop (hero_folded_pre) are excluded up front.
            cmd.CommandText = """
SELECT played_at, hero_position, bb_cents, hero_cards, hero_net_cents, hero_hand_type, currency
FROM hands
WHERE hero_cards IS NOT NULL AND COALESCE(hero_folded_pre, 0) = 0
""";
            using var reader = cmd.ExecuteReader();
            while (reader.Read())
            {
                // The unnormalized text is kept too and stored as Cards beside the normalized
                // Combo.
                var raw = reader.GetString(3);
                var combo = HandCombo.Normalize(raw);
                if (combo is null) continue; // not a parseable holding — skip rather than show a junk cell.
                // played_at is parsed with the invariant culture; a malformed value throws and
                // aborts the whole list rather than skipping the row.
                var date = DateTime.Parse(reader.GetString(0), CultureInfo.InvariantCulture, DateTimeStyles.None);
                var position = reader.IsDBNull(1) ? "?" : reader.GetString(1);
                // bb_cents is divided as a decimal so fractional blinds survive, e.g. 250 cents
                // gives a 2.50 big blind.
                var nl = StakeLevel.FromBigBlind(reader.GetInt64(2) / 100m);
                // A missing net result is shown as zero, not as an absent value.
                var hero = reader.IsDBNull(4) ? 0L : reader.GetInt64(4);
                // An unknown or missing hand type becomes null rather than failing the row.
                HeroHandType? handType = reader.IsDBNull(5) || !Enum.TryParse<HeroHandType>(reader.GetString(5), out var h) ? null : h;
                results.Add(new HeroHandRow(date, position, nl, combo, raw, hero, handType, CurrencyColumn.Read(reader.GetString(6))));
            }

            return results;
        }
    }

    /// <summary>One row per saved hand with the headline columns the stat panels reduce over.</summary>
    public IReadOnlyList<HeroResultRow> ListHeroResults()
    {
        using var gate = _db.Gate.EnterScope();
        var results = new List<HeroResultRow>();
        using (var cmd = _db.Connection.CreateCommand())
        {
            cmd.CommandText = "SELECT played_at, hero_player_id, bb_cents, hero_net_cents, hero_went_to_showdown, hero_position, hero_hand_type, format, currency FROM hands";
            using var reader = cmd.ExecuteReader();
            while (reader.Read())
            {
                var playedAt = DateTime.Parse(reader.GetString(0), CultureInfo.InvariantCulture, DateTimeStyles.None);
                var rawHeroPlayerId = reader.GetString(1);
                // hero_player_id is '<platform>|<nickname_norm>' (PlayerId); only the platform before
                // the first '|' is kept and passed as Platform, e.g. "pokerstars.it|hero" becomes
                // "pokerstars.it", and a value with no '|' is used whole.
                var sep = rawHeroPlayerId.IndexOf('|');
                var heroPlayerId = sep >= 0 ? rawHeroPlayerId.Substring(0, sep) : rawHeroPlayerId;
                var bb = reader.GetInt64(2);
                var nl = StakeLevel.FromBigBlind(bb / 100m);
                var net = reader.IsDBNull(3) ? 0L : reader.GetInt64(3);
                var showdown = !reader.IsDBNull(4) && reader.GetInt64(4) != 0L;
                var position = reader.IsDBNull(5) ? "?" : reader.GetString(5);
                HeroHandType? handType = reader.IsDBNull(6) || !Enum.TryParse<HeroHandType>(reader.GetString(6), out var h) ? null : h;
                var format = !reader.IsDBNull(7) && HandFormat.TryParse(reader.GetString(7), out var parsedFormat) ? parsedFormat : null;
                results.Add(new HeroResultRow(playedAt, heroPlayerId, nl, bb, net, showdown, position, handType, format, CurrencyColumn.Read(reader.GetString(8))));
            }

            return results;
        }
    }

    /// <summary>
    /// Every saved row for the given table since <paramref name="sinceIso"/>.
    /// </summary>
    public IReadOnlyList<LiveHandRow> ListLiveHands(string tableName, string sinceIso)
    {
        using var gate = _db.Gate.EnterScope();
        var results = new List<LiveHandRow>();
        using (var cmd = _db.Connection.CreateCommand())
        {
            cmd.CommandText = "SELECT table_name, played_at, bb_cents, hero_net_cents, hero_went_to_showdown, hero_position, hero_cards, hero_hand_type, id, hero_decided, source_file, currency FROM hands WHERE table_name = $t AND played_at >= $since";
            cmd.Parameters.Add(new SqliteParameter("$t", tableName));
            // played_at is compared as text, so sinceIso must use the same ISO format as the
            // stored column for the string ordering to match time order.
            cmd.Parameters.Add(new SqliteParameter("$since", sinceIso));
            using var reader = cmd.ExecuteReader();
            while (reader.Read())
            {
                var tableNameValue = reader.IsDBNull(0) ? "" : reader.GetString(0);
                var when = DateTime.Parse(reader.GetString(1), CultureInfo.InvariantCulture, DateTimeStyles.None);
                var bb = reader.GetInt64(2);
                var nl = StakeLevel.FromBigBlind(bb / 100m);
                var net = reader.IsDBNull(3) ? 0L : reader.GetInt64(3);
                var showdown = !reader.IsDBNull(4) && reader.GetInt64(4) != 0L;
                // Position stays null here, where the other lists substitute "?".
                var position = reader.IsDBNull(5) ? null : reader.GetString(5);
                var cards = reader.IsDBNull(6) ? null : reader.GetString(6);
                HeroHandType? handType = reader.IsDBNull(7) || !Enum.TryParse<HeroHandType>(reader.GetString(7), out var h) ? null : h;
                var rowId = reader.IsDBNull(8) ? "" : reader.GetString(8);
                // A NULL hero_decided counts as decided, unlike hero_went_to_showdown, where NULL
                // counts as false.
                var decided = reader.IsDBNull(9) || reader.GetInt64(9) != 0L;
                var sourceFile = reader.IsDBNull(10) ? null : reader.GetString(10);
                results.Add(new LiveHandRow(tableNameValue, nl, when, bb, net, showdown, position, cards, handType, rowId, decided, sourceFile, CurrencyColumn.Read(reader.GetString(11))));
            }

            return results;
        }
    }

    /// <summary>Number of hand rows currently stored.</summary>
    public int CountHands()
    {
        using var gate = _db.Gate.EnterScope();
        using var cmd = _db.Connection.CreateCommand();
        cmd.CommandText = "SELECT COUNT(*) FROM hands";
        // SQLite returns COUNT(*) as a 64-bit integer; checked makes a count above int.MaxValue
        // throw OverflowException instead of wrapping.
        return checked((int)(long)cmd.ExecuteScalar()!);
    }

    /// <summary>
    /// Clears every imported hand and the counters folded from them, and every note-only players_local row
    /// (a player with no saved note). Players_local rows with a note survive.
    /// </summary>
    public void ResetHands()
    {
        // All six deletes run in one transaction, so a failure partway leaves every table
        // untouched; disposing without Commit rolls back.
        using var gate = _db.Gate.EnterScope();
        using var tx = _db.Connection.BeginTransaction();
        foreach (var sql in new[]
        {
            "DELETE FROM hands",
            "DELETE FROM player_stat_counters",
            "DELETE FROM hero_stats_counters",
            "DELETE FROM opponent_format_counters",
            "DELETE FROM hero_format_counters",
            "DELETE FROM players_local WHERE note IS NULL OR trim(note) = ''",
        })
        {
            using var cmd = _db.Connection.CreateCommand();
            cmd.Transaction = tx;
            cmd.CommandText = sql;
            cmd.ExecuteNonQuery();
        }

        tx.Commit();
    }
}
