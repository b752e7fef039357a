/*
 * Rebuilds stats for hands whose stats_gen is NULL, one small batch per Step call. A step first
 * recounts the compressed raw hands stored in the database, paging by id. Only when that source is
 * used up does it re-read source files, one file name per step. The raw-id cursor, the file list
 * and a per-platform index of file names persist between steps; Restart clears them.
 */
using MelraNo.Core.Ai;
using Microsoft.Data.Sqlite;

namespace MelraNo.Data;


/// <summary>
/// Counted is the drop in pending hands over one step. It can be 0 while Done is false, for example
/// when every matching file failed to read.
/// </summary>
public sealed record RebuildStep(int Counted, bool Done);

public sealed class StatsRebuilder
{
    readonly PokerDatabase _db;
    readonly HandImporter _importer;
    readonly Func<string, IReadOnlyList<string>> _filesFor;
    readonly Func<string, string> _readFile;

    /// <summary>
    /// Text id of the last raw hand read. Each cache query only looks at greater ids, so the cursor
    /// moves forward even past hands that stayed pending.
    /// </summary>
    string _rawCursor;
    List<(string Platform, string FileName)>? _files;
    int _fileIndex;
    readonly Dictionary<string, ILookup<string, string>> _byName;

    public StatsRebuilder(
        PokerDatabase db, HandImporter importer,
        Func<string, IReadOnlyList<string>> filesFor,
        Func<string, string> readFile)
    {
        _db = db; _importer = importer; _filesFor = filesFor; _readFile = readFile;
        _rawCursor = "";
        _byName = new Dictionary<string, ILookup<string, string>>(StringComparer.Ordinal);
    }

    public int Pending()
    {
        using var gate = _db.Gate.EnterScope();
        using var cmd = _db.Connection.CreateCommand();
        cmd.CommandText = "SELECT COUNT(*) FROM hands WHERE stats_gen IS NULL";
        return checked((int)(long)cmd.ExecuteScalar()!);
    }

    public bool ResetIfOtherGeneration()
    {
        using var gate = _db.Gate.EnterScope();
        using (var probe = _db.Connection.CreateCommand())
        {
            // A counted hand from any generation other than 1 makes every derived counter stale.
            // If there is none, nothing is touched.
            probe.CommandText = "SELECT 1 FROM hands WHERE stats_gen IS NOT NULL AND stats_gen <> $g LIMIT 1";
            probe.Parameters.Add(new SqliteParameter("$g", 1));
            if (probe.ExecuteScalar() is null) return false;
        }

        // Both counter tables and the hand columns are cleared in one transaction. The cursors are
        // reset only after the commit.
        using var tx = _db.Connection.BeginTransaction();
        foreach (var sql in new[]
        {
            "DELETE FROM opponent_format_counters",
            "DELETE FROM hero_format_counters",
            "UPDATE hands SET format = NULL, stats_gen = NULL",
        })
        {
            using var cmd = _db.Connection.CreateCommand();
            cmd.Transaction = tx;
            cmd.CommandText = sql;
            cmd.ExecuteNonQuery();
        }
        tx.Commit();
        Restart();
        return true;
    }

    public RebuildStep Step(int maxHands = 200)
    {
        using var gate = _db.Gate.EnterScope();
        // Done is true when nothing is pending, or when neither the cache nor the file list yields
        // work. Otherwise Counted is pending before minus pending after.
        var before = Pending();
        if (before == 0) return new RebuildStep(0, Done: true);

        if (!StepFromCache(maxHands) && !StepFromFile())
            return new RebuildStep(0, Done: true);

        return new RebuildStep(Counted: before - Pending(), Done: false);
    }

    public void Restart()
    {
        _rawCursor = "";
        _files = null;
        _fileIndex = 0;
        _byName.Clear();
    }

    bool StepFromCache(int maxHands)
    {
        var raws = new List<string>();

        using (var cmd = _db.Connection.CreateCommand())
        {
            cmd.CommandText =
                "SELECT id, raw_compressed FROM hands " +
                "WHERE stats_gen IS NULL AND raw_compressed IS NOT NULL AND id > $after " +
                "ORDER BY id LIMIT $n";
            cmd.Parameters.Add(new SqliteParameter("$after", _rawCursor));
            cmd.Parameters.Add(new SqliteParameter("$n", maxHands));
            using var reader = cmd.ExecuteReader();
            while (reader.Read())
            {
                _rawCursor = reader.GetString(0);
                raws.Add(RawHandCompression.Decompress(reader.GetFieldValue<byte[]>(1)));
            }
        }
        if (raws.Count == 0) return false;

        _importer.RecountBlocks(raws);
        return true;
    }

    bool StepFromFile()
    {
        // Built once and kept until Restart, so hands that become pending later are not in this
        // list.
        _files ??= FilesToRead();
        if (_fileIndex >= _files.Count) return false;

        var (platform, file) = _files[_fileIndex++];

        // Every local path whose file name matches, ignoring case, is recounted. An unknown name
        // yields no paths, and unreadable files are skipped while the step still returns true.
        foreach (var path in ByName(platform)[file])
        {
            string text;
            try { text = _readFile(path); }
            catch (IOException) { continue; }
            catch (UnauthorizedAccessException) { continue; }

            _importer.RecountFile(text);
        }
        return true;
    }

    List<(string Platform, string FileName)> FilesToRead()
    {
        var files = new List<(string, string)>();

        using var cmd = _db.Connection.CreateCommand();
        // The platform is the part of hero_player_id before the first '|', so "ab|nick" gives
        // "ab". Rows without '|' are left out, and pairs are sorted by platform, then by file.
        cmd.CommandText =
            "SELECT DISTINCT substr(hero_player_id, 1, instr(hero_player_id, '|') - 1), source_file " +
            "FROM hands WHERE stats_gen IS NULL AND source_file IS NOT NULL " +
            "AND instr(hero_player_id, '|') > 0 ORDER BY 1, 2";
        using var reader = cmd.ExecuteReader();
        while (reader.Read()) files.Add((reader.GetString(0), reader.GetString(1)));
        return files;
    }

    ILookup<string, string> ByName(string platform)
    {
        if (!_byName.TryGetValue(platform, out var lookup))
        {
            // Cached per platform until Restart. Duplicate paths are dropped ignoring case, then
            // the paths are grouped by bare file name.
            lookup = _filesFor(platform)
                .Distinct(StringComparer.OrdinalIgnoreCase)
                .ToLookup(p => Path.GetFileName(p), StringComparer.OrdinalIgnoreCase);
            _byName[platform] = lookup;
        }
        return lookup;
    }
}
