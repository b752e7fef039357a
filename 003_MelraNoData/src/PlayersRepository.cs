using Microsoft.Data.Sqlite;
using MelraNo.Core.Players;

namespace MelraNo.Data;

// Repository dedicato ai giocatori avversari: elenco con i conteggi per formato,
// note personali ed eliminazione.
public sealed class PlayersRepository
{
    private readonly PokerDatabase _db;

    public PlayersRepository(PokerDatabase db) { _db = db; }

    /// <summary>
    /// Lists every opponent with their per-format totals, where each total is the local counter
    /// plus the cloud cache for the same player, format and metric. Anyone who is the hero of at
    /// least one hand is left out.
    /// </summary>
    public IReadOnlyList<OpponentFormatsRow> ListOpponentFormats()
    {
        using var gate = _db.Gate.EnterScope();
        // Tutte le metriche, per avversario e formato, da SOMMARE in lettura: locale + cache del
        // cloud. Le righe esterne di chi e' hero di qualche mano restano fuori.
        var avversari = new Dictionary<string, List<(string Format, string Metric, long Num, long Den)>>(System.StringComparer.Ordinal);
        using (var sumCmd = _db.Connection.CreateCommand())
        {
            // UNION ALL keeps duplicate rows from both tables so SUM adds them. For example, local
            // num 3 and den 10 plus external num 2 and den 5 gives 5 and 15. The hero filter is
            // only on the external branch; local rows of heroes are dropped later, because their
            // ids never appear in the second query.
            sumCmd.CommandText = """
                SELECT player_id, format, metric_code, SUM(num), SUM(den) FROM (SELECT player_id, format, metric_code, num, den FROM opponent_format_counters
                UNION ALL
                SELECT player_id, format, metric_code, num, den FROM opponent_format_external
                WHERE player_id NOT IN (SELECT DISTINCT hero_player_id FROM hands)) GROUP BY player_id, format, metric_code
                """;
            using var sr = sumCmd.ExecuteReader();
            while (sr.Read())
            {
                var playerId = sr.GetString(0);
                // Groups the summed rows by player so the second query can attach them by id.
                if (!avversari.TryGetValue(playerId, out var righe)) avversari[playerId] = righe = new();
                righe.Add((sr.GetString(1), sr.GetString(2), sr.GetInt64(3), sr.GetInt64(4)));
            }
        }
        var list = new List<OpponentFormatsRow>();
        using var cmd = _db.Connection.CreateCommand();
        // A player is listed if they have local counters, external counters or a non-empty note,
        // so someone with only a note still appears. The IS NOT NULL guard matters because NOT IN
        // against a set containing NULL matches no row at all.
        cmd.CommandText = @"
SELECT id, platform_code, nickname_raw, note
FROM players_local pl
WHERE (EXISTS (SELECT 1 FROM opponent_format_counters oc WHERE oc.player_id = pl.id)
       OR EXISTS (SELECT 1 FROM opponent_format_external oe WHERE oe.player_id = pl.id)
       OR (pl.note IS NOT NULL AND pl.note <> ''))
  AND pl.id NOT IN (SELECT hero_player_id FROM hands WHERE hero_player_id IS NOT NULL)
ORDER BY nickname_raw COLLATE NOCASE";
        using var r = cmd.ExecuteReader();
        while (r.Read())
        {
            var id = r.GetString(0);
            // Players listed only for their note get an empty format list.
            IReadOnlyList<MelraNo.Core.Players.FormatCounters> formati =
                !avversari.TryGetValue(id, out var perFormato)
                    ? []
                    : StatsRepository.ByFormat(perFormato);
            list.Add(new OpponentFormatsRow(id, r.GetString(1), r.GetString(2),
                r.IsDBNull(3) ? null : r.GetString(3), formati));
        }
        return list;
    }

    // Numero di avversari elencati (con conteggi o con una nota).
    public int CountOpponents() => ListOpponentFormats().Count;

    /// <summary>
    /// Returns null both when the player does not exist and when the note is NULL.
    /// </summary>
    public string? GetNote(string id)
    {
        using var gate = _db.Gate.EnterScope();
        using var cmd = _db.Connection.CreateCommand();
        cmd.CommandText = "SELECT note FROM players_local WHERE id = $id";
        cmd.Parameters.Add(new SqliteParameter("$id", id));
        return cmd.ExecuteScalar() as string;
    }

    // GESTIONE AVVERSARI: cancella l'avversario e tutto cio' che gli appartiene, in UNA
    // transazione. Le tre tabelle di conteggio vanno prima di players_local: non lasciare
    // orfani e' l'obiettivo.
    public void Delete(string id)
    {
        // Foreign keys are on, and the counter table references players_local, so the child rows
        // must go before the parent row. If any statement throws, the transaction is disposed
        // without a commit and nothing is deleted.
        using var gate = _db.Gate.EnterScope();
        using var tx = _db.Connection.BeginTransaction();
        foreach (var sql in new[]
        {
            "DELETE FROM player_stat_counters WHERE player_id = $id",
            "DELETE FROM opponent_format_counters WHERE player_id = $id",
            "DELETE FROM opponent_format_external WHERE player_id = $id",
            "DELETE FROM players_local WHERE id = $id",
        })
        {
            using var cmd = _db.Connection.CreateCommand();
            cmd.Transaction = tx;
            cmd.CommandText = sql;
            cmd.Parameters.Add(new SqliteParameter("$id", id));
            cmd.ExecuteNonQuery();
        }
        tx.Commit();
    }

    /// <summary>
    /// Plain UPDATE: if the id has no row, nothing is written. Use SetNoteUpsert when the player
    /// may not exist yet.
    /// </summary>
    public void SetNote(string id, string note)
    {
        using var gate = _db.Gate.EnterScope();
        // The note is clamped before storing, so the stored text can differ from the argument.
        note = PlayerNotes.Clamp(note);
        using var cmd = _db.Connection.CreateCommand();
        // note_updated_at traccia il timestamp dell'aggiornamento effettivo, cosi' la nota
        // ha una versione con cui risolvere i conflitti tra PC con last-write-wins.
        cmd.CommandText = @"UPDATE players_local SET note = $note,
            note_updated_at = strftime('%Y-%m-%dT%H:%M:%fZ','now') WHERE id = $id";
        // A null note is stored as SQL NULL, which ListOpponentFormats treats the same as having
        // no note.
        cmd.Parameters.Add(new SqliteParameter("$note", (object?)note ?? System.DBNull.Value));
        cmd.Parameters.Add(new SqliteParameter("$id", id));
        cmd.ExecuteNonQuery();
    }

    // Upsert atomico: l'avversario puo' non esistere ancora sul db locale, quando la
    // nota e' stata impostata dal cloud verso un device su cui quell'avversario
    // non e' mai stato visto a tavola.
    // Le due chiamate sotto (INSERT OR IGNORE + UPDATE) stanno in una transazione esplicita:
    // senza, una seconda connessione puo vedere la riga con key presente ma note ancora al valore
    // sbagliato - finestra di inconsistenza tra i due statement separati.
    public void SetNoteUpsert(string id, string platformCode, string nickname, string note)
    {
        // Clamped the same way as SetNote, so both paths store identical text.
        note = PlayerNotes.Clamp(note);
        using var gate = _db.Gate.EnterScope();
        using var tx = _db.Connection.BeginTransaction();
        using (var insertCmd = _db.Connection.CreateCommand())
        {
            insertCmd.Transaction = tx;
            // OR IGNORE leaves an existing row untouched, including its nickname. The id and the
            // unique (platform_code, nickname_norm) pair both make an existing player a no-op.
            insertCmd.CommandText = "INSERT OR IGNORE INTO players_local (id, platform_code, nickname_raw, nickname_norm) VALUES ($id, $plat, $raw, $norm)";
            insertCmd.Parameters.Add(new SqliteParameter("$id", id));
            insertCmd.Parameters.Add(new SqliteParameter("$plat", platformCode));
            insertCmd.Parameters.Add(new SqliteParameter("$raw", nickname));
            // nickname_norm must be the normalized form, because the unique index and the id
            // format are built on it.
            insertCmd.Parameters.Add(new SqliteParameter("$norm", PlayerId.Normalize(nickname)));
            insertCmd.ExecuteNonQuery();
        }

        using (var updateCmd = _db.Connection.CreateCommand())
        {
            updateCmd.Transaction = tx;
            updateCmd.CommandText = @"UPDATE players_local SET note = $note,
                note_updated_at = strftime('%Y-%m-%dT%H:%M:%fZ','now') WHERE id = $id";
            updateCmd.Parameters.Add(new SqliteParameter("$note", (object?)note ?? System.DBNull.Value));
            updateCmd.Parameters.Add(new SqliteParameter("$id", id));
            updateCmd.ExecuteNonQuery();
        }

        tx.Commit();
    }
}
