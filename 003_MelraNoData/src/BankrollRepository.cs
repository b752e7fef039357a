/*
 * Stores and reads bankroll movements and balance snapshots in the SQLite tables
 * bankroll_movements and bankroll_snapshots through a shared PokerDatabase connection. Each public
 * method holds the database's Gate scope for the whole call, including while it creates and runs
 * its command. Reads skip rows whose deleted_at is set. Deleting only stamps deleted_at, and
 * updates leave already-deleted rows untouched. The insert methods return the id they stored, and
 * they generate one when the caller passes a null or empty id.
 */
namespace MelraNo.Data;

using Microsoft.Data.Sqlite;

/// <summary>Рух банкрола поза покерними руками.</summary>
public sealed record BankrollMovement(
    string Id,
    string PlatformCode,
    string MovementType,
    long AmountCents,
    string Currency,
    string OccurredAt,
    string? Note);

/// <summary>Знімок балансу кімнати.</summary>
public sealed record BankrollSnapshot(string Id, string PlatformCode, long BalanceCents, string SnapshotAt, string? Note);

/// <summary>Репозиторій рухів і снапшотів банкрола.</summary>
public sealed class BankrollRepository
{
    private readonly PokerDatabase _db;
    public BankrollRepository(PokerDatabase db) => _db = db;

    /// <summary>Рухи; опційно по кімнаті. Порядок — oldest-first по даті.</summary>
    public IReadOnlyList<BankrollMovement> ListMovements(string? platformCode = null)
    {
        // The gate is declared before the command and reader, so it is disposed after both of
        // them.
        using var gate = _db.Gate.EnterScope();
        var list = new List<BankrollMovement>();
        using var cmd = _db.Connection.CreateCommand();
        // The platform filter is appended only when platformCode is given. When two movements
        // share an occurred_at value, created_at decides their order.
        cmd.CommandText = "SELECT id, platform_code, movement_type, amount_cents, currency, occurred_at, note FROM bankroll_movements WHERE deleted_at IS NULL"
            + (platformCode is null ? "" : " AND platform_code = $plat") + " ORDER BY occurred_at, created_at";

        if (platformCode is not null)
            cmd.Parameters.Add(new SqliteParameter("$plat", platformCode));

        using var r = cmd.ExecuteReader();
        while (r.Read())
        {
            // Columns are read by position, so these indexes must match the SELECT list. A NULL
            // note (column 6) becomes null.
            list.Add(new BankrollMovement(r.GetString(0), r.GetString(1), r.GetString(2), r.GetInt64(3), r.GetString(4),
                r.GetString(5), r.IsDBNull(6) ? null : r.GetString(6)));
        }
        return list;
    }

    /// <summary>Додає рух; id = новий GUID, якщо не задано.</summary>
    public string AddMovement(BankrollMovement m)
    {
        using var gate = _db.Gate.EnterScope();
        // Both null and "" get a fresh id; any other value is stored as given.
        var id = string.IsNullOrEmpty(m.Id) ? NewId() : m.Id;
        using var cmd = _db.Connection.CreateCommand();
        cmd.CommandText = "INSERT INTO bankroll_movements (id, platform_code, movement_type, amount_cents, currency, occurred_at, note)"
            + " VALUES ($id, $plat, $type, $amt, $cur, $occ, $note)";
        BindMovement(cmd, id, m);
        cmd.ExecuteNonQuery();
        return id;
    }

    /// <summary>Редагує невидалений рух.</summary>
    public void UpdateMovement(BankrollMovement m)
    {
        using var gate = _db.Gate.EnterScope();
        using var cmd = _db.Connection.CreateCommand();
        cmd.CommandText = "UPDATE bankroll_movements SET platform_code = $plat, movement_type = $type, amount_cents = $amt,"
            + " currency = $cur, occurred_at = $occ, note = $note, updated_at = datetime('now') WHERE id = $id AND deleted_at IS NULL";
        // Unlike AddMovement, m.Id is bound unchanged; no id is generated here.
        BindMovement(cmd, m.Id, m);
        cmd.ExecuteNonQuery();
    }

    /// <summary>М'яке видалення руху.</summary>
    public void DeleteMovement(string id) => SoftDelete("bankroll_movements", id);

    /// <summary>Снапшоти: опційно по кімнаті; найсвіжіші першими.</summary>
    public IReadOnlyList<BankrollSnapshot> ListSnapshots(string? platformCode = null)
    {
        using var gate = _db.Gate.EnterScope();
        var list = new List<BankrollSnapshot>();
        using var cmd = _db.Connection.CreateCommand();
        cmd.CommandText = "SELECT id, platform_code, balance_cents, snapshot_at, note FROM bankroll_snapshots WHERE deleted_at IS NULL"
            + (platformCode is null ? "" : " AND platform_code = $plat") + " ORDER BY snapshot_at DESC";

        if (platformCode is not null)
            cmd.Parameters.Add(new SqliteParameter("$plat", platformCode));

        using var r = cmd.ExecuteReader();
        while (r.Read())
            list.Add(new BankrollSnapshot(r.GetString(0), r.GetString(1), r.GetInt64(2), r.GetString(3), r.IsDBNull(4) ? null : r.GetString(4)));
        return list;
    }

    /// <summary>Найсвіжіший <c>BankrollSnapshot</c> кімнати.</summary>
    public BankrollSnapshot? LatestSnapshot(string platformCode)
    {
        using var gate = _db.Gate.EnterScope();
        using var cmd = _db.Connection.CreateCommand();
        // This is the same live-row filter as ListSnapshots with LIMIT 1. It returns null when the
        // room has no undeleted snapshot.
        cmd.CommandText = "SELECT id, platform_code, balance_cents, snapshot_at, note FROM bankroll_snapshots WHERE deleted_at IS NULL AND platform_code = $plat ORDER BY snapshot_at DESC LIMIT 1";
        cmd.Parameters.Add(new SqliteParameter("$plat", platformCode));
        using var r = cmd.ExecuteReader();
        if (!r.Read()) return null;
        return new BankrollSnapshot(r.GetString(0), r.GetString(1), r.GetInt64(2), r.GetString(3), r.IsDBNull(4) ? null : r.GetString(4));
    }

    /// <summary>Фіксує знімок балансу в конкретну дату; id = новий GUID, якщо порожній.</summary>
    public string AddSnapshot(BankrollSnapshot s)
    {
        using var gate = _db.Gate.EnterScope();
        var id = string.IsNullOrEmpty(s.Id) ? NewId() : s.Id;
        using var cmd = _db.Connection.CreateCommand();
        cmd.CommandText = "INSERT INTO bankroll_snapshots (id, platform_code, balance_cents, snapshot_at, note) VALUES ($id, $plat, $bal, $at, $note)";
        cmd.Parameters.Add(new SqliteParameter("$id", id));
        cmd.Parameters.Add(new SqliteParameter("$plat", s.PlatformCode));
        cmd.Parameters.Add(new SqliteParameter("$bal", s.BalanceCents));
        cmd.Parameters.Add(new SqliteParameter("$at", s.SnapshotAt));
        // A null note is bound as DBNull.Value, so the column stores SQL NULL.
        cmd.Parameters.Add(new SqliteParameter("$note", s.Note ?? (object)DBNull.Value));
        cmd.ExecuteNonQuery();
        return id;
    }

    // ----- helpers -----

    private static void BindMovement(SqliteCommand c, string id, BankrollMovement m)
    {
        c.Parameters.Add(new SqliteParameter("$id", id));
        c.Parameters.Add(new SqliteParameter("$plat", m.PlatformCode));
        c.Parameters.Add(new SqliteParameter("$type", m.MovementType));
        c.Parameters.Add(new SqliteParameter("$amt", m.AmountCents));
        c.Parameters.Add(new SqliteParameter("$cur", m.Currency));
        c.Parameters.Add(new SqliteParameter("$occ", m.OccurredAt));
        // $note is bound the same way as in AddSnapshot, so a null note is stored as NULL. Both
        // the INSERT and the UPDATE rely on these seven parameter names.
        c.Parameters.Add(new SqliteParameter("$note", m.Note ?? (object)DBNull.Value));
    }

    private void SoftDelete(string table, string id)
    {
        using var gate = _db.Gate.EnterScope();
        using var cmd = _db.Connection.CreateCommand();
        // Only the id is a parameter; the table name is placed in the SQL text. Because of
        // deleted_at IS NULL, deleting a second time keeps the first deletion timestamp.
        cmd.CommandText = $"UPDATE {table} SET deleted_at = datetime('now'), updated_at = datetime('now') WHERE id = $id AND deleted_at IS NULL";
        cmd.Parameters.Add(new SqliteParameter("$id", id));
        cmd.ExecuteNonQuery();
    }

    /// <summary>
    /// The "N" format gives 32 hex digits without hyphens.
    /// </summary>
    private static string NewId() => Guid.NewGuid().ToString("N");
}
