/*
 * Manages the compressed raw hand-history text kept on hands rows. It clears that text once hands
 * age past a cutoff, reads it along with the hero and source file, fills it back only where it is
 * missing, and resolves a typed hand reference to a stored id. Each method runs its single
 * statement under the database Gate.
 */
using System.Globalization;
using Microsoft.Data.Sqlite;

namespace MelraNo.Data;

public sealed class RawHandRepository
{
    private readonly PokerDatabase _db;

    public RawHandRepository(PokerDatabase db) { _db = db; }

    public int EvictOlderThan(DateTime nowLocal, int days = 30)
    {
        using var gate = _db.Gate.EnterScope();
        // The "s" pattern gives yyyy-MM-ddTHH:mm:ss, so the text comparison with played_at follows
        // time as long as played_at uses the same ISO layout. With the default of 30, hands played
        // more than 30 days before nowLocal lose their blob but keep their row.
        var cutoff = nowLocal.AddDays(-days).ToString("s", CultureInfo.InvariantCulture);
        using var cmd = _db.Connection.CreateCommand();
        cmd.CommandText = "UPDATE hands SET raw_compressed = NULL WHERE raw_compressed IS NOT NULL AND played_at < $cutoff";
        cmd.Parameters.Add(new SqliteParameter("$cutoff", cutoff));
        return cmd.ExecuteNonQuery();
    }

    public HandRawSource? ReadSource(string id)
    {
        using var gate = _db.Gate.EnterScope();
        using var cmd = _db.Connection.CreateCommand();
        cmd.CommandText = "SELECT hero_player_id, source_file, raw_compressed FROM hands WHERE id = $id";
        cmd.Parameters.Add(new SqliteParameter("$id", id));
        using var r = cmd.ExecuteReader();
        if (!r.Read()) return null;
        return new HandRawSource(
            r.GetString(0),
            r.IsDBNull(1) ? null : r.GetString(1),
            r.IsDBNull(2) ? null : r.GetFieldValue<byte[]>(2));
    }

    public void BackfillRaw(string id, byte[] blob)
    {
        using var gate = _db.Gate.EnterScope();
        using var cmd = _db.Connection.CreateCommand();
        // The IS NULL guard means an existing blob is never overwritten, and an unknown id simply
        // updates nothing.
        cmd.CommandText = "UPDATE hands SET raw_compressed = $raw WHERE id = $id AND raw_compressed IS NULL";
        cmd.Parameters.Add(new SqliteParameter("$id", id));
        cmd.Parameters.Add(new SqliteParameter("$raw", blob));
        cmd.ExecuteNonQuery();
    }

    public string? ResolveId(string input)
    {
        using var gate = _db.Gate.EnterScope();
        var s = input?.Trim();
        if (string.IsNullOrEmpty(s)) return null;
        using var cmd = _db.Connection.CreateCommand();
        // Matches the exact id or any id ending in '_' plus the input. Ordering by (id = $key)
        // DESC puts an exact hit first; otherwise the most recently played match wins. Input 123
        // finds x_123 but not x_9123, because the escaped underscore is literal.
        cmd.CommandText = "SELECT id FROM hands WHERE id = $key OR id LIKE $suffix ESCAPE '\\' "
                        + "ORDER BY (id = $key) DESC, played_at DESC LIMIT 1";
        cmd.Parameters.Add(new SqliteParameter("$key", s));
        cmd.Parameters.Add(new SqliteParameter("$suffix", "%\\_" + EscapeLike(s)));
        return cmd.ExecuteScalar() as string;
    }

    /// <summary>
    /// Backslash is escaped first so the backslashes added for '%' and '_' are not doubled.
    /// </summary>
    private static string EscapeLike(string s)
        => s.Replace("\\", "\\\\").Replace("%", "\\%").Replace("_", "\\_");
}
