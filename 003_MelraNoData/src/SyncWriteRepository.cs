/*
 * Applies sync data from outside to the local SQLite store, sharing one database object whose Gate
 * and Connection every method uses. Each public method enters the gate, opens one transaction,
 * runs its writes, and commits only at the end; if anything throws first, the transaction is
 * disposed uncommitted and the store is left as it was. The external counters are replaced
 * wholesale. Players are only ever added, never changed. Bankroll rows and notes keep the newest
 * version according to their updated_at stamps.
 */
using System.Globalization;
using Microsoft.Data.Sqlite;
using MelraNo.Core.Sync;

namespace MelraNo.Data;

/// <summary>Write a livello di riga sullo store tuo: importazione atomica della dotazione esterna; purezza intatta. 
/// Upsert atomico degli avversari cloud — solo ignoti lato locale, mai degradano.
/// Ingestione bankroll cloud — upsert atomico con guardia updated_at (LWW).</summary>
public sealed class SyncWriteRepository : ISyncSnapshotSink
{
    /// <summary>
    /// Shared by all methods; its Gate is held for the whole transaction, and every command runs on
    /// its Connection.
    /// </summary>
    private readonly PokerDatabase _db;
    public SyncWriteRepository(PokerDatabase db) { _db = db; }

    /// <summary>Sostituisce in una volta sola la dotazione esterna (esiti già regolati dal chiamante).</summary>
    public void ReplaceExternal(IReadOnlyList<SyncContextSnapshot> external)
    {
        // The gate scope lives until the method returns, so the begin, every write and the commit
        // all happen inside it.
        using var gate = _db.Gate.EnterScope();
        using var tx = _db.Connection.BeginTransaction();
        // Both tables are emptied in the same transaction as the inserts, so a commit swaps the
        // old set for the new one in a single step. The table names are fixed literals, which is
        // why plain concatenation is used here.
        foreach (var t in new[] { "opponent_format_external", "hero_format_external" })
        {
            using var del = _db.Connection.CreateCommand();
            del.Transaction = tx;
            del.CommandText = "DELETE FROM " + t;
            del.ExecuteNonQuery();
        }
        using var ins = _db.Connection.CreateCommand();
        ins.Transaction = tx;
        ins.CommandText = "INSERT INTO opponent_format_external (player_id, format, metric_code, num, den) VALUES ($k, $fmt, $code, $num, $den)";
        using var hins = _db.Connection.CreateCommand();
        hins.Transaction = tx;
        hins.CommandText = "INSERT INTO hero_format_external (hero_player_id, format, bb_cents, metric_code, num, den) VALUES ($k, $fmt, $bb, $code, $num, $den)";
        // Each parameter is created once with a DBNull placeholder, and its value is overwritten
        // for every row; only the hero command also needs $bb.
        foreach (var c in new[] { ins, hins })
            foreach (var p in new[] { "$k", "$fmt", "$code", "$num", "$den" })
                c.Parameters.Add(new SqliteParameter(p, System.DBNull.Value));
        hins.Parameters.Add(new SqliteParameter("$bb", System.DBNull.Value));
        // Heroes contexts go to the hero table, which also stores the big blind; every other owner
        // goes to the opponent table.
        foreach (var (key, players) in external)
        {
            var h = key.Owner == ContextOwner.Heroes;
            var cmd = h ? hins : ins;
            cmd.Parameters["$fmt"].Value = key.Format.Label;
            // A Heroes key without a big blind makes this line throw, so nothing from the call is
            // committed.
            if (h) cmd.Parameters["$bb"].Value = key.BigBlindCents!.Value;
            foreach (var p in players)
            {
                cmd.Parameters["$k"].Value = SyncDelta.Key(p);
                // Writes one row per counter. For example, a player with three counters gets three
                // rows, and a player with no counters gets none.
                foreach (var (code, m) in p.Counters)
                {
                    cmd.Parameters["$code"].Value = code;
                    cmd.Parameters["$num"].Value = m.Num;
                    cmd.Parameters["$den"].Value = m.Den;
                    cmd.ExecuteNonQuery();
                }
            }
        }
        tx.Commit();
    }

    /// <summary>Upsert atomico degli avversari cloud — solo ignoti lato locale, mai degradano.</summary>
    public void UpsertCloudOpponents(IReadOnlyList<SyncPlayer> opponents)
    {
        // An empty list returns before the gate is entered or a transaction is opened.
        if (opponents.Count == 0) return;
        using var gate = _db.Gate.EnterScope();
        using var tx = _db.Connection.BeginTransaction();
        using var cmd = _db.Connection.CreateCommand();
        cmd.Transaction = tx;
        // INSERT OR IGNORE leaves any existing id untouched, so a player already known locally
        // keeps its stored platform and nickname fields.
        cmd.CommandText = "INSERT OR IGNORE INTO players_local (id, platform_code, nickname_raw, nickname_norm) VALUES ($id, $plat, $raw, $norm)";
        var pId = cmd.Parameters.Add(new SqliteParameter("$id", ""));
        var pPlat = cmd.Parameters.Add(new SqliteParameter("$plat", ""));
        var pRaw = cmd.Parameters.Add(new SqliteParameter("$raw", ""));
        var pNorm = cmd.Parameters.Add(new SqliteParameter("$norm", ""));
        foreach (var p in opponents)
        {
            pId.Value = SyncDelta.Key(p);
            pPlat.Value = p.PlatformCode;
            pRaw.Value = p.NicknameRaw;
            pNorm.Value = p.NicknameNorm;
            cmd.ExecuteNonQuery();
        }
        tx.Commit();
    }

    public void ApplyCloudBankroll(
        IReadOnlyList<BankrollMovementRow> movements,
        IReadOnlyList<BankrollSnapshotRow> snapshots)
    {
        // With both lists empty there is nothing to write, so neither the gate nor a transaction
        // is taken.
        if (movements.Count == 0 && snapshots.Count == 0) return;

        using var gate = _db.Gate.EnterScope();
        using var tx = _db.Connection.BeginTransaction();
        if (movements.Count > 0)
        {
            using var cmd = _db.Connection.CreateCommand();
            cmd.Transaction = tx;
            // Last writer wins. The conflict update runs only when the incoming updated_at sorts
            // strictly after the stored one, so an equal stamp keeps the local row. created_at is
            // absent from the SET list, so an existing row keeps its creation time.
            cmd.CommandText = """
INSERT INTO bankroll_movements
  (id, platform_code, movement_type, amount_cents, currency, occurred_at, note, created_at, updated_at, deleted_at)
VALUES ($id, $plat, $type, $amt, $cur, $occ, $note, $created, $updated, $deleted)
ON CONFLICT(id) DO UPDATE SET
  platform_code = excluded.platform_code, movement_type = excluded.movement_type,
  amount_cents = excluded.amount_cents, currency = excluded.currency,
  occurred_at = excluded.occurred_at, note = excluded.note,
  updated_at = excluded.updated_at, deleted_at = excluded.deleted_at
WHERE excluded.updated_at > bankroll_movements.updated_at
""";
            var pId = cmd.Parameters.Add(new SqliteParameter("$id", ""));
            var pPlat = cmd.Parameters.Add(new SqliteParameter("$plat", ""));
            var pType = cmd.Parameters.Add(new SqliteParameter("$type", ""));
            var pAmt = cmd.Parameters.Add(new SqliteParameter("$amt", 0));
            var pCur = cmd.Parameters.Add(new SqliteParameter("$cur", ""));
            var pOcc = cmd.Parameters.Add(new SqliteParameter("$occ", ""));
            var pNote = cmd.Parameters.Add(new SqliteParameter("$note", System.DBNull.Value));
            var pCreated = cmd.Parameters.Add(new SqliteParameter("$created", ""));
            var pUpdated = cmd.Parameters.Add(new SqliteParameter("$updated", ""));
            var pDeleted = cmd.Parameters.Add(new SqliteParameter("$deleted", System.DBNull.Value));
            foreach (var m in movements)
            {
                pId.Value = m.Id;
                pPlat.Value = m.PlatformCode;
                pType.Value = m.MovementType;
                pAmt.Value = m.AmountCents;
                pCur.Value = m.Currency;
                pOcc.Value = m.OccurredAt;
                // A null note or deletion stamp is bound as DBNull, so the column gets SQL NULL
                // rather than a missing value.
                pNote.Value = (object?)m.Note ?? System.DBNull.Value;
                pCreated.Value = m.CreatedAt;
                pUpdated.Value = m.UpdatedAt;
                pDeleted.Value = (object?)m.DeletedAt ?? System.DBNull.Value;
                cmd.ExecuteNonQuery();
            }
        }

        // Snapshots are handled one at a time because each live one may collide with another live
        // row that has the same platform and snapshot time.
        foreach (var s in snapshots)
        {
            var deleted = s.DeletedAt;
            var updated = s.UpdatedAt;
            // Only a live incoming snapshot can collide; an incoming tombstone goes straight to
            // the upsert below.
            if (deleted is null)
            {
                string? conflictId = null, conflictUpdated = null;
                using (var check = _db.Connection.CreateCommand())
                {
                    check.Transaction = tx;
                    // Finds at most one other live row with the same platform and timestamp but a
                    // different id; a row with the same id is left to the upsert.
                    check.CommandText = "SELECT id, updated_at FROM bankroll_snapshots WHERE platform_code = $plat AND snapshot_at = $at AND deleted_at IS NULL AND id <> $id LIMIT 1";
                    check.Parameters.Add(new SqliteParameter("$plat", s.PlatformCode));
                    check.Parameters.Add(new SqliteParameter("$at", s.SnapshotAt));
                    check.Parameters.Add(new SqliteParameter("$id", s.Id));
                    using var r = check.ExecuteReader();
                    if (r.Read()) { conflictId = r.GetString(0); conflictUpdated = r.GetString(1); }
                }
                if (conflictId is not null)
                {
                    // This is an ordinal text comparison, so it orders stamps chronologically only
                    // when both are in the same fixed-width form. The incoming snapshot wins only
                    // with a strictly later stamp; on equal stamps the local row stays and the
                    // incoming one is tombstoned.
                    var conflictNew = string.CompareOrdinal(conflictUpdated, s.UpdatedAt) < 0;
                    if (conflictNew)
                    {
                        // wins: tombstone the local row, then fall through to the normal
                        // dated upsert for the new id (one row per timestamp).
                        using var kill = _db.Connection.CreateCommand();
                        kill.Transaction = tx;
                        // The losing local row is marked deleted and its stamp is refreshed, so
                        // the change is newer than anything stored for it.
                        kill.CommandText = "UPDATE bankroll_snapshots SET deleted_at = datetime('now'), updated_at = datetime('now') WHERE id = $id";
                        kill.Parameters.Add(new SqliteParameter("$id", conflictId));
                        kill.ExecuteNonQuery();
                    }
                    else
                    {
                        // loses: incoming tombstone for the new id, upserted DELETED below.
                        deleted = updated = UtcNowStamp();
                    }
                }
            }
            // The upsert runs for every snapshot. When the incoming one lost, it is written
            // already deleted, but an existing row with its id is still changed only if the new
            // updated_at is later.
            using var cmd = _db.Connection.CreateCommand();
            cmd.Transaction = tx;
            cmd.CommandText = """
INSERT INTO bankroll_snapshots
  (id, platform_code, balance_cents, snapshot_at, note, created_at, updated_at, deleted_at)
VALUES ($id, $plat, $bal, $at, $note, $created, $updated, $deleted)
ON CONFLICT(id) DO UPDATE SET
  platform_code = excluded.platform_code, balance_cents = excluded.balance_cents,
  snapshot_at = excluded.snapshot_at, note = excluded.note,
  updated_at = excluded.updated_at, deleted_at = excluded.deleted_at
WHERE excluded.updated_at > bankroll_snapshots.updated_at
""";
            cmd.Parameters.Add(new SqliteParameter("$id", s.Id));
            cmd.Parameters.Add(new SqliteParameter("$plat", s.PlatformCode));
            cmd.Parameters.Add(new SqliteParameter("$bal", s.BalanceCents));
            cmd.Parameters.Add(new SqliteParameter("$at", s.SnapshotAt));
            cmd.Parameters.Add(new SqliteParameter("$note", (object?)s.Note ?? System.DBNull.Value));
            cmd.Parameters.Add(new SqliteParameter("$created", s.CreatedAt));
            // Passes the possibly replaced stamp, not s.UpdatedAt, so a losing snapshot carries
            // the current time.
            cmd.Parameters.Add(new SqliteParameter("$updated", updated));
            cmd.Parameters.Add(new SqliteParameter("$deleted", (object?)deleted ?? System.DBNull.Value));
            cmd.ExecuteNonQuery();
        }

        tx.Commit();
    }

    /// <summary>
    /// Current UTC time to the second, in invariant culture; the pattern matches what SQLite's
    /// datetime('now') produces, so stamps from both sources compare ordinally.
    /// </summary>
    private static string UtcNowStamp() => System.DateTime.UtcNow.ToString("yyyy-MM-dd HH:mm:ss", CultureInfo.InvariantCulture);

    /// <summary>Applica le note cloud con la resolver LWW — mai sopprime una
    /// cancellazione né disperde una nota più recente. Incoming nickname_raw/platform_code
    /// only on a brand-new stub; never overwrites existing imported data.</summary>
    public void ApplyCloudNotes(IReadOnlyList<CloudNote> cloudNotes)
    {
        // An empty list returns before the gate is entered or a transaction is opened.
        if (cloudNotes.Count == 0) return;
        using var gate = _db.Gate.EnterScope();
        using var tx = _db.Connection.BeginTransaction();
        foreach (var cn in cloudNotes)
        {
            // Builds the row id from the platform code, a pipe and the normalized nickname;
            // platform "X" with nickname "abc" gives "X|abc".
            var id = cn.PlatformCode + "|" + cn.NicknameNorm;

            // Read current local state
            string? localNote = null;
            // Both stay null when no row exists or the columns hold NULL, which Resolve receives
            // as having no local note.
            string? localTs = null;
            using (var sel = _db.Connection.CreateCommand())
            {
                sel.Transaction = tx;
                sel.CommandText = "SELECT note, note_updated_at FROM players_local WHERE id = $id";
                sel.Parameters.Add(new SqliteParameter("$id", id));
                using var r = sel.ExecuteReader();
                if (r.Read())
                {
                    localNote = r.IsDBNull(0) ? null : r.GetString(0);
                    localTs   = r.IsDBNull(1) ? null : r.GetString(1);
                }
            }

            var result = NoteLww.Resolve(localNote, localTs, cn.Note, cn.NoteUpdatedAt);
            // A null result skips this note entirely: no stub row is created and nothing is
            // updated.
            if (result is null) continue;

            // Ensure the player row exists (remote may know a player we haven't seen locally)
            using (var ins = _db.Connection.CreateCommand())
            {
                ins.Transaction = tx;
                // For an existing id this does nothing, so the incoming raw nickname and platform
                // are used only for a newly created stub row.
                ins.CommandText = "INSERT OR IGNORE INTO players_local (id, platform_code, nickname_raw, nickname_norm) VALUES ($id, $plat, $raw, $norm)";
                ins.Parameters.Add(new SqliteParameter("$id", id));
                ins.Parameters.Add(new SqliteParameter("$plat", cn.PlatformCode));
                ins.Parameters.Add(new SqliteParameter("$raw", cn.NicknameRaw));
                ins.Parameters.Add(new SqliteParameter("$norm", cn.NicknameNorm));
                ins.ExecuteNonQuery();
            }

            // Write the resolved note
            using var upd = _db.Connection.CreateCommand();
            upd.Transaction = tx;
            // Writes both the note and its stamp from the resolved result; a null note is stored
            // as NULL, so a deletion is kept together with its timestamp.
            upd.CommandText = "UPDATE players_local SET note = $note, note_updated_at = $ts WHERE id = $id";
            upd.Parameters.Add(new SqliteParameter("$note", (object?)result.Value.Note ?? System.DBNull.Value));
            upd.Parameters.Add(new SqliteParameter("$ts",   (object?)result.Value.UpdatedAt ?? System.DBNull.Value));
            upd.Parameters.Add(new SqliteParameter("$id", id));
            upd.ExecuteNonQuery();
        }
        // Commits once, after every note has been resolved and written.
        tx.Commit();
    }
}
