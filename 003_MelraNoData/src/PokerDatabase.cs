using Microsoft.Data.Sqlite;

namespace MelraNo.Data;

public sealed class PokerDatabase : IDisposable
{
    // L'accesso al db passa dalla property invece che da un campo readonly: il db
    // supporta lo switch runtime verso un altro database (vedi SwitchTo/SwitchToInMemory
    // piu sotto), e serve un punto unico da cui leggere la connessione corrente invece di
    // tenere un riferimento stale alla prima aperta.
    private SqliteConnection _connection;
    /// <summary>
    /// Read this on each use rather than caching it, because SwitchTo disposes the previous
    /// connection.
    /// </summary>
    public SqliteConnection Connection => _connection;

    /// <summary>
    /// Taken by every write that opens a transaction and by the background work (watcher imports,
    /// stats rebuild, account switch): the shared connection runs one transaction at a time.
    /// </summary>
    public Lock Gate { get; } = new();

    /// <summary>
    /// Private so that every instance comes from a factory and therefore holds a connection that
    /// OpenConnection has already opened and migrated.
    /// </summary>
    private PokerDatabase(SqliteConnection connection) { _connection = connection; }

    /// <summary>
    /// Takes a full connection string; OpenFile and OpenInMemory are shortcuts that build one.
    /// </summary>
    public static PokerDatabase Open(string connectionString)
        => new(OpenConnection(connectionString));

    /// <summary>
    /// The builder quotes the path, so characters that are special in a connection string, such as
    /// ';' or '=', stay part of the file name.
    /// </summary>
    public static PokerDatabase OpenFile(string path)
        => Open(new SqliteConnectionStringBuilder { DataSource = path }.ToString());

    /// <summary>
    /// Each connection to ':memory:' gets its own private, empty database that disappears when the
    /// connection is closed, so the data lives only as long as this instance keeps that connection.
    /// </summary>
    public static PokerDatabase OpenInMemory() => Open("Data Source=:memory:");

    // Switch runtime - apre il database mirato su una nuova connessione e sostituisce
    // l'esistente, disponendola. Qualunque caller successivo legge la property e vede quella
    // aperta sotto.
    public void SwitchTo(string path)
        => Swap(OpenConnection(new SqliteConnectionStringBuilder { DataSource = path }.ToString()));

    /// <summary>
    /// If the current connection is itself in-memory, its data is lost once Swap disposes it, and
    /// the replacement starts empty apart from the schema.
    /// </summary>
    public void SwitchToInMemory()
        => Swap(OpenConnection("Data Source=:memory:"));

    // Ordine volutamente "apri la nuova, poi sposta il campo, poi libera la vecchia":
    // OpenConnection puo lanciare (file non apribile, disco pieno, percorso invalido) e viene
    // chiamata prima di Swap. Se lancia, la _connection resta quella precedente intatta e il
    // database corrente continua a funzionare.
    private void Swap(SqliteConnection next)
    {
        // Waits for any transaction or background job holding Gate to finish, so the old
        // connection is not disposed under work that took the lock.
        using var gate = Gate.EnterScope();
        var old = _connection;
        _connection = next;
        // The field is moved before disposal, so anyone reading Connection while or after the old
        // one is closed already gets the new one.
        old.Dispose();
    }

    private static SqliteConnection OpenConnection(string connectionString)
    {
        var conn = new SqliteConnection(connectionString);
        conn.Open();
        Configure(conn);
        EnsureSchema(conn);
        EnsureColumns(conn);
        return conn;
    }

    private static void Configure(SqliteConnection conn)
    {
        // WAL lets readers on other connections to the same file proceed while this connection
        // writes.
        Exec(conn, "PRAGMA journal_mode=WAL;");
        // SQLite enforces foreign keys per connection and leaves them off by default, so this must
        // run on each newly opened connection, including those created by a switch. With it on, a
        // hands row whose hero_player_id has no players_local row is rejected, and so is deleting
        // a players_local row that hands still reference.
        Exec(conn, "PRAGMA foreign_keys=ON;");
    }

    /// <summary>
    /// Every statement uses IF NOT EXISTS, so the script can run on each open against a new or an
    /// existing file. It never alters an existing table, which is why later hands columns are also
    /// covered by EnsureColumns. opponent_format_external and hero_format_external have no foreign
    /// key, so their rows can name players absent from players_local.
    /// </summary>
    private const string SchemaSql = """
CREATE TABLE IF NOT EXISTS app_config (
  key        TEXT PRIMARY KEY,
  value      TEXT NOT NULL,
  updated_at TEXT NOT NULL DEFAULT (datetime('now'))
);

CREATE TABLE IF NOT EXISTS players_local (
  id              TEXT PRIMARY KEY,            -- '<platform>|<nickname_norm>'
  platform_code   TEXT NOT NULL,
  nickname_raw    TEXT NOT NULL,
  nickname_norm   TEXT NOT NULL,
  note            TEXT,
  note_updated_at TEXT
);
CREATE UNIQUE INDEX IF NOT EXISTS ux_players_local
  ON players_local(platform_code, nickname_norm);

CREATE TABLE IF NOT EXISTS hands (
  id             TEXT PRIMARY KEY,             -- fingerprint '<platform>_<handId>'
  hero_player_id TEXT NOT NULL REFERENCES players_local(id),
  table_name     TEXT,
  played_at      TEXT NOT NULL,                -- ISO naive-locale
  game_type      TEXT,
  bb_cents       INTEGER NOT NULL DEFAULT 0,   -- big blind in centesimi (= discriminante NL)
  hero_cards     TEXT,                         -- N5.3.1a: carte hero "Ah Kd" (null se assenti)
  hero_position  TEXT,                         -- N5.3.1a: posizione hero (UTG..BB), null se ignota
  hero_net_cents INTEGER,                      -- N5.3.1b: P&L per-mano hero in centesimi (null se non calcolato)
  hero_folded_pre INTEGER,                     -- N5.3.3: 1 se hero ha foldato preflop (escluso dalla griglia "giocate")
  hero_went_to_showdown INTEGER,               -- N5.4.1: 1 se hero e' arrivato allo showdown (per Showdown% in Analisi)
  hero_hand_type TEXT,                         -- N5.4.8d: tipo mano hero (Value/Bluff/SemiBluff/FoldPre/CallDown/Cooler)
  source_file    TEXT,                         -- N5.9b: basename del file HH sorgente (= seduta 888; confine seduta live)
  raw_compressed BLOB,                         -- L1.2 (D13): testo HH grezzo della mano (Deflate). Cache 30gg per l'analisi IA; NULL = evitto/legacy
  format         TEXT,                         -- CTX.3: cassetto della mano (HandFormat.Label, es. 'cash.nlhe.6'); NULL = fuori dalle statistiche
  stats_gen      INTEGER,                      -- CTX.3: generazione (StatsGeneration) con cui la mano e' stata contata nei cassetti; NULL = mai
  hero_decided   INTEGER,                      -- PRM.5: 1 se l'hero ha preso almeno una decisione (HeroDecisions), 0 se no; NULL = mano importata prima
  currency       TEXT NOT NULL DEFAULT 'EUR'   -- COM.3: valuta della mano, di bb_cents e hero_net_cents (CurrencyColumn: 'EUR' | 'USD')
);

-- CTX.3 - I CASSETTI PER FORMATO (RESUME, DECISIONI CORE > Contesti: il formato della mano).
-- Ogni mano finisce in UN cassetto, e i totali si fanno sommando in lettura: non c'e' una
-- riga "tutte le mani". Le due tabelle sono separate di proposito: l'hero ha il livello,
-- gli avversari mai. Hanno sostituito player_stat_counters e hero_stats_counters, che da
-- CTX.6 nessuno scrive ne' legge piu'.
-- Avversari: per giocatore e formato.
CREATE TABLE IF NOT EXISTS opponent_format_counters (
  player_id   TEXT NOT NULL REFERENCES players_local(id),
  format      TEXT NOT NULL,
  metric_code TEXT NOT NULL,
  num         INTEGER NOT NULL DEFAULT 0,
  den         INTEGER NOT NULL DEFAULT 0,
  PRIMARY KEY (player_id, format, metric_code)
);
-- Hero: per identita' (sala + nickname, quindi anche per sala), formato e livello. Il livello
-- e' il grande buio in centesimi, come nella chiave del cloud (ContextKey).
CREATE TABLE IF NOT EXISTS hero_format_counters (
  hero_player_id TEXT NOT NULL REFERENCES players_local(id),
  format         TEXT NOT NULL,
  bb_cents       INTEGER NOT NULL,
  metric_code    TEXT NOT NULL,
  num            INTEGER NOT NULL DEFAULT 0,
  den            INTEGER NOT NULL DEFAULT 0,
  PRIMARY KEY (hero_player_id, format, bb_cents, metric_code)
);

-- LE TABELLE VECCHIE (di tutti i tavoli insieme): da CTX.6 non si scrivono ne' si leggono piu'.
-- Restano nello schema (decisione utente del 2026-10-14: non si cancellano mai) con i dati
-- degli archivi di prima, che l'azzeramento dei dati e l'eliminazione di un avversario
-- continuano a togliere.
-- Stat AVVERSARI: solo contesto ALL (nessuna colonna contesto).
CREATE TABLE IF NOT EXISTS player_stat_counters (
  player_id   TEXT NOT NULL REFERENCES players_local(id),
  metric_code TEXT NOT NULL,
  num         INTEGER NOT NULL DEFAULT 0,
  den         INTEGER NOT NULL DEFAULT 0,
  PRIMARY KEY (player_id, metric_code)
);

-- Stat HERO: per contesto (ALL + per-NL).
CREATE TABLE IF NOT EXISTS hero_stats_counters (
  metric_code  TEXT NOT NULL,
  context_hash TEXT NOT NULL,
  context_json TEXT NOT NULL,
  num          INTEGER NOT NULL DEFAULT 0,
  den          INTEGER NOT NULL DEFAULT 0,
  PRIMARY KEY (metric_code, context_hash)
);

-- CTX.6 - IL CONTRIBUTO DEGLI ALTRI PC, per cassetto: "external" = totale cloud - baseline di
-- questo device, gemello dei cassetti locali e tenuto SEPARATO da loro (le letture sommano i due
-- dentro lo stesso formato). Il pull le sostituisce tutte insieme, in una transazione. Senza
-- chiave esterna verso players_local: chi e' visto solo dagli altri PC puo' non avere ancora la
-- sua riga, e l'id e' comunque '<platform_code>|<nickname_norm>', la chiave del cloud.
CREATE TABLE IF NOT EXISTS opponent_format_external (
  player_id   TEXT NOT NULL,
  format      TEXT NOT NULL,
  metric_code TEXT NOT NULL,
  num         INTEGER NOT NULL DEFAULT 0,
  den         INTEGER NOT NULL DEFAULT 0,
  PRIMARY KEY (player_id, format, metric_code)
);
CREATE TABLE IF NOT EXISTS hero_format_external (
  hero_player_id TEXT NOT NULL,
  format         TEXT NOT NULL,
  bb_cents       INTEGER NOT NULL,
  metric_code    TEXT NOT NULL,
  num            INTEGER NOT NULL DEFAULT 0,
  den            INTEGER NOT NULL DEFAULT 0,
  PRIMARY KEY (hero_player_id, format, bb_cents, metric_code)
);

-- N6.5 PULL: counter "external" dei contesti vecchi ({"scope":"ALL"} e la scaletta NL), che
-- mescolavano i formati. Da CTX.6 non si scrive ne' si legge piu': il contributo degli altri PC
-- sta nelle due tabelle qui sopra. Resta nello schema come le altre tabelle vecchie.
CREATE TABLE IF NOT EXISTS cloud_snapshot_counters (
  context_hash TEXT NOT NULL,
  player_key   TEXT NOT NULL,
  metric_code  TEXT NOT NULL,
  num          INTEGER NOT NULL DEFAULT 0,
  den          INTEGER NOT NULL DEFAULT 0,
  PRIMARY KEY (context_hash, player_key, metric_code)
);

-- N5.5 Bankroll: movimenti per room (importi in centesimi INTEGER, coerente con bb_cents/hero_net_cents).
-- platform_code e' testo libero (room senza parser ammesse). soft-delete + updated_at per il sync N6.
CREATE TABLE IF NOT EXISTS bankroll_movements (
  id            TEXT PRIMARY KEY,
  platform_code TEXT NOT NULL,
  movement_type TEXT NOT NULL
    CHECK (movement_type IN ('initial','deposit','withdrawal','bonus','rakeback')),
  amount_cents  INTEGER NOT NULL,
  currency      TEXT NOT NULL DEFAULT 'EUR',
  occurred_at   TEXT NOT NULL,                 -- ISO naive-locale
  note          TEXT,
  created_at    TEXT NOT NULL DEFAULT (datetime('now')),
  updated_at    TEXT NOT NULL DEFAULT (datetime('now')),
  deleted_at    TEXT
);

-- N5.5 Bankroll: snapshot di riconciliazione (saldo reale dichiarato a un istante).
CREATE TABLE IF NOT EXISTS bankroll_snapshots (
  id            TEXT PRIMARY KEY,
  platform_code TEXT NOT NULL,
  balance_cents INTEGER NOT NULL,
  snapshot_at   TEXT NOT NULL,                 -- ISO naive-locale
  note          TEXT,
  created_at    TEXT NOT NULL DEFAULT (datetime('now')),
  updated_at    TEXT NOT NULL DEFAULT (datetime('now')),
  deleted_at    TEXT
);
-- Unicita' solo sui vivi: un soft-delete non blocca il re-inserimento allo stesso istante.
CREATE UNIQUE INDEX IF NOT EXISTS ux_bankroll_snapshots
  ON bankroll_snapshots(platform_code, snapshot_at) WHERE deleted_at IS NULL;
""";

    /// <summary>
    /// The whole multi-statement script runs in one call; Microsoft.Data.Sqlite executes each
    /// statement in the command text in turn.
    /// </summary>
    private static void EnsureSchema(SqliteConnection conn) => Exec(conn, SchemaSql);

    // Colonne aggiunte dopo che il db potrebbe gia' esistere (PRAGMA table_info ->
    // ALTER TABLE se mancante).
    private static void EnsureColumns(SqliteConnection conn)
    {
        // Ordinal matching against the exact lower-case names the schema uses; on a database just
        // created by SchemaSql every name is already present and no ALTER runs.
        var cols = new HashSet<string>(System.StringComparer.Ordinal);
        using (var cmd = conn.CreateCommand())
        {
            cmd.CommandText = "PRAGMA table_info(hands)";
            using var r = cmd.ExecuteReader();
            while (r.Read()) cols.Add(r.GetString(1));
        }
        // Each check adds one missing column with no default, so hands rows that already exist
        // read NULL for it.
        if (!cols.Contains("hero_cards")) Exec(conn, "ALTER TABLE hands ADD COLUMN hero_cards TEXT");
        if (!cols.Contains("hero_position")) Exec(conn, "ALTER TABLE hands ADD COLUMN hero_position TEXT");
        if (!cols.Contains("hero_net_cents")) Exec(conn, "ALTER TABLE hands ADD COLUMN hero_net_cents INTEGER");
        if (!cols.Contains("hero_folded_pre")) Exec(conn, "ALTER TABLE hands ADD COLUMN hero_folded_pre INTEGER");
        if (!cols.Contains("hero_went_to_showdown")) Exec(conn, "ALTER TABLE hands ADD COLUMN hero_went_to_showdown INTEGER");
        if (!cols.Contains("hero_hand_type")) Exec(conn, "ALTER TABLE hands ADD COLUMN hero_hand_type TEXT");
        if (!cols.Contains("source_file")) Exec(conn, "ALTER TABLE hands ADD COLUMN source_file TEXT");
        if (!cols.Contains("raw_compressed")) Exec(conn, "ALTER TABLE hands ADD COLUMN raw_compressed BLOB");
        if (!cols.Contains("format")) Exec(conn, "ALTER TABLE hands ADD COLUMN format TEXT");
        if (!cols.Contains("stats_gen")) Exec(conn, "ALTER TABLE hands ADD COLUMN stats_gen INTEGER");
        if (!cols.Contains("hero_decided")) Exec(conn, "ALTER TABLE hands ADD COLUMN hero_decided INTEGER");
        // SQLite only accepts adding a NOT NULL column that has a non-null default, so the DEFAULT
        // is required here; every existing hand then reads 'EUR'.
        if (!cols.Contains("currency")) Exec(conn, "ALTER TABLE hands ADD COLUMN currency TEXT NOT NULL DEFAULT 'EUR'");
    }

    private static void Exec(SqliteConnection conn, string sql)
    {
        using var cmd = conn.CreateCommand();
        cmd.CommandText = sql;
        cmd.ExecuteNonQuery();
    }

    /// <summary>
    /// Goes through the property, so after any switch it closes the connection currently in use;
    /// the ones replaced earlier were already disposed by Swap.
    /// </summary>
    public void Dispose() => Connection.Dispose();
}
