using System.Text.Json;
using Microsoft.Data.Sqlite;
using MelraNo.Core.Ai;
using MelraNo.Core.Diagnostics;
using MelraNo.Core.Localization;
using MelraNo.Core.Players;
using MelraNo.Core.Updates;

namespace MelraNo.Data;

/// <summary>
/// Accesso alla tabella <c>app_config</c>: coppie chiave/valore. Si apre sulla connessione di un
/// <see cref="PokerDatabase"/>.
/// </summary>
public sealed class AppConfig
{
    /// <summary>
    /// The theme names are compared with ordinal rules, so "Dark" is not accepted as a theme on
    /// read or on write.
    /// </summary>
    private static readonly HashSet<string> ValidThemes = new(StringComparer.Ordinal) { "light", "dark", "auto" };

    /// <summary>Chiave di configurazione delle cartelle HH (elenco JSON).</summary>
    public const string HhFoldersKey = "hh_folders";

    public AppConfig(PokerDatabase db)
    {
        _db = db;
    }

    private PokerDatabase _db;

    /// <summary>Legge un valore per chiave, oppure <c>null</c> se non esiste.</summary>
    public string? Get(string key)
    {
        using var gate = _db.Gate.EnterScope();
        using var cmd = _db.Connection.CreateCommand();
        cmd.CommandText = "SELECT value FROM app_config WHERE key = $k";
        cmd.Parameters.Add(new SqliteParameter("$k", key));

        // When there is no row, ExecuteScalar returns null. A value that is not a string also
        // becomes null here.
        return cmd.ExecuteScalar() as string;
    }

    /// <summary>Scrive un valore per chiave (crea o sovrascrive).</summary>
    public void Set(string key, string value)
    {
        using var gate = _db.Gate.EnterScope();
        using var cmd = _db.Connection.CreateCommand();
        // This is an upsert keyed on the key column: an existing row keeps its key and gets the
        // new value with updated_at refreshed, so each key has one row only.
        cmd.CommandText = """
                          INSERT INTO app_config (key, value, updated_at)
                          VALUES ($k, $v, datetime('now'))
                          ON CONFLICT(key) DO UPDATE SET value = excluded.value, updated_at = datetime('now')
                          """;
        cmd.Parameters.Add(new SqliteParameter("$k", key));
        cmd.Parameters.Add(new SqliteParameter("$v", value));
        cmd.ExecuteNonQuery();
    }

    /// <summary>
    /// Cartelle di Hand History configurate: la chiave <see cref="HhFoldersKey"/> contiene un elenco JSON
    /// con sala e percorso. Legge il vecchio formato (elenco di soli percorsi) come
    /// 888.it, così una configurazione precedente resta valida.
    /// </summary>
    public IReadOnlyList<HhFolder> GetHhFolders()
    {
        var raw = Get(HhFoldersKey);
        // An absent key, an empty value or a value of only whitespace all mean "no folders
        // configured" without touching the JSON parser.
        if (string.IsNullOrWhiteSpace(raw)) return [];

        try
        {
            var folders = JsonSerializer.Deserialize<List<HhFolder>>(raw);
            // A list that parses but holds a null entry or a null field is not accepted here; it
            // falls through to the old-format attempt, which then fails on the objects and yields
            // no folders.
            if (folders is not null && folders.TrueForAll(f => f is not null && f.PlatformCode is not null && f.Path is not null))
                return folders;
        }
        catch (JsonException)
        {
            // Formato non riconosciuto: si prova il vecchio formato.
        }

        // Vecchio formato: lista di soli percorsi, tutti della sala supportata (888.it).
        try
        {
            // The old format is a plain array of path strings. Each one becomes a folder of the
            // single room code "888.it", and null entries are dropped, so ["C:\\hh", null] gives
            // one folder.
            var paths = JsonSerializer.Deserialize<List<string>>(raw);
            if (paths is not null)
                return paths.Where(p => p is not null).Select(p => new HhFolder("888.it", p)).ToList();
        }
        catch (JsonException)
        {
            // Illeggibile: trattata come nessuna cartella.
        }

        return [];
    }

    /// <summary>Salva l'elenco delle cartelle di Hand History.</summary>
    public void SetHhFolders(IEnumerable<HhFolder> folders)
    {
        // The sequence is materialized before serializing, so a lazy enumerable is written as a
        // JSON array of its current items.
        Set(HhFoldersKey, JsonSerializer.Serialize(folders.ToList()));
    }

    /// <summary>
    /// Nickname confermati per ciascuna sala (mappa JSON codice sala → nickname). Nickname rifiutati
    /// non passano di qui: si leggono via <see cref="GetRejectedNicknames"/>.
    /// </summary>
    public const string AccountNicknamesKey = "account_nicknames";

    /// <summary>
    /// Nickname rifiutati per ciascuna sala (chiave <c>account_nicknames_rejected</c>): nickname
    /// rilevati ma non confermati dall'utente.
    /// </summary>
    public const string RejectedNicknamesKey = "account_nicknames_rejected";

    /// <summary>Chiave di configurazione del tema grafico.</summary>
    public const string ThemeKey = "ui_theme";

    /// <summary>Chiave di configurazione della lingua dell'interfaccia.</summary>
    public const string LanguageKey = "ui_language";

    /// <summary>Chiave di configurazione dello stato (fissa/libera) della barra di navigazione.</summary>
    public const string SidebarPinnedKey = "ui_sidebar_pinned";

    /// <summary>
    /// Formati di bankroll chiusi dall'utente (elenco JSON di percorsi di formato, es.
    /// <c>Tornei → Giornalieri → Hyper-Turbo</c>).
    /// </summary>
    public const string BankrollClosedFormatsKey = "ui_bankroll_closed_formats";

    /// <summary>
    /// Formati di posizioni di gioco chiusi dall'utente. Vista separata dal bankroll: ogni albero ha
    /// il proprio stato di apertura.
    /// </summary>
    public const string PositionsClosedFormatsKey = "ui_positions_closed_formats";

    /// <summary>Chiave di configurazione della soglia dei log (override del default di versione).</summary>
    public const string LogMinLevelKey = "ui_log_min_level";

    /// <summary>Chiave di configurazione dello stato della barra laterale dei log.</summary>
    public const string LogDrawerOpenKey = "ui_log_drawer_open";

    /// <summary>Chiave di configurazione della larghezza della barra laterale dei log.</summary>
    public const string LogDrawerWidthKey = "ui_log_drawer_width";

    /// <summary>Larghezza minima della barra laterale dei log.</summary>
    public const int LogDrawerWidthMin = 280;

    /// <summary>Larghezza massima della barra laterale dei log.</summary>
    public const int LogDrawerWidthMax = 760;

    /// <summary>Larghezza predefinita della barra laterale dei log.</summary>
    public const int LogDrawerWidthDefault = 320;

    /// <summary>Chiave di configurazione del consenso ai report anonimi.</summary>
    public const string TelemetryConsentKey = "telemetry_consent";

    /// <summary>Chiave di configurazione della memoria della versione cliente.</summary>
    public const string ClientVersionMemoryKey = "update_version_memory";

    /// <summary>
    /// Chiave di configurazione del consenso alla condivisione di mani del AI Coach: lo stesso schema di
    /// <see cref="TelemetryConsentKey"/> (vedi <see cref="HandSharingConsent"/>).
    /// </summary>
    public const string HandSharingConsentKey = "ai_hand_sharing_consent";

    /// <summary>
    /// Contatore locale delle analisi AI eseguite (chiave <c>ai_analyses_done</c>): intero
    /// in formato invariante.
    /// </summary>
    public const string AnalysesDoneKey = "ai_analyses_done";

    /// <summary>
    /// Richieste AI in attesa di risposta, persistite per sopravvivere a un riavvio dell'app (chiave
    /// <c>ai_pending_requests</c>).
    /// </summary>
    public const string PendingAnalysesKey = "ai_pending_requests";

    /// <summary>
    /// Nickname della tua utenza indicato dall'utente (chiave <c>account_username</c>). Vuoto (chiave
    /// assente) = utenza non ancora indicata.
    /// </summary>
    public const string AccountUsernameKey = "account_username";

    /// <summary>Record persistito della memoria di versione.</summary>
    private sealed record StoredVersionMemory(string? Latest, DateTimeOffset? KnownAt);

    /// <summary>Nickname confermati per sala (codice sala → nickname), vuoto se nessuno è registrato.</summary>
    public IReadOnlyDictionary<string, string> GetAccountNicknames()
    {
        var result = new Dictionary<string, string>(StringComparer.Ordinal);
        var raw = Get(AccountNicknamesKey);
        if (string.IsNullOrWhiteSpace(raw)) return result;

        try
        {
            var map = JsonSerializer.Deserialize<Dictionary<string, string>>(raw);
            if (map is null) return result;
            // Entries with a blank key or value are dropped and values are trimmed, so a
            // hand-edited map like {"x":"  name "} reads back as "name".
            return map
                .Where(kv => !string.IsNullOrWhiteSpace(kv.Key) && !string.IsNullOrWhiteSpace(kv.Value))
                .ToDictionary(kv => kv.Key, kv => kv.Value.Trim(), StringComparer.Ordinal);
        }
        catch (JsonException)
        {
            return result;
        }
    }

    /// <summary>Nickname confermato per la sala, oppure <c>null</c> se non registrato.</summary>
    public string? GetAccountNickname(string platformCode)
        => GetAccountNicknames().GetValueOrDefault(platformCode);

    /// <summary>
    /// Registra un nickname confermato per una specifica sala e lo toglie dai rifiutati di quella sala.
    /// </summary>
    public void SetAccountNickname(string platformCode, string nickname)
    {
        // Both arguments are checked before anything is written, so a bad call leaves both the
        // confirmed and rejected keys untouched.
        if (string.IsNullOrWhiteSpace(platformCode) || string.IsNullOrWhiteSpace(nickname))
            throw new ArgumentException("Sala e nickname sono obbligatori.");

        // A copy of the current map is taken and the room's entry is overwritten, so confirming a
        // new nickname replaces any earlier one for the same room. The stored value is trimmed.
        var map = new Dictionary<string, string>(GetAccountNicknames(), StringComparer.Ordinal)
        {
            [platformCode] = nickname.Trim(),
        };
        Set(AccountNicknamesKey, JsonSerializer.Serialize(map));

        // Confermato non vuol dire "resta rifiutato": lo tolgo dalla lista dei rifiutati.
        var rejected = ReadRejected();
        // Rejected entries are stored normalized by PlayerId.Normalize, so the confirmed nickname
        // is normalized the same way before removal. The rejected key is rewritten only when an
        // entry was really removed.
        if (rejected.TryGetValue(platformCode, out var list) &&
            list.Remove(PlayerId.Normalize(nickname)))
            Set(RejectedNicknamesKey, JsonSerializer.Serialize(rejected));
    }

    /// <summary>Nickname rifiutati (rilevati ma non confermati) per la sala indicata, vuoto se nessuno.</summary>
    public IReadOnlySet<string> GetRejectedNicknames(string platformCode)
    {
        var all = ReadRejected();
        // A copy of the list is returned, so callers cannot change the cached map or the stored
        // value through it.
        return all.TryGetValue(platformCode, out var list)
            ? list.ToHashSet(StringComparer.Ordinal)
            : new HashSet<string>(StringComparer.Ordinal);
    }

    /// <summary>
    /// Marca uno o più nickname della sala come rifiutati (non confermati), normalizzati e senza doppioni.
    /// </summary>
    public void RejectNicknames(string platformCode, IEnumerable<string> nicknames)
    {
        var rejected = ReadRejected();
        // A room seen for the first time gets an empty list, which the loop below fills in place
        // inside the map.
        if (!rejected.TryGetValue(platformCode, out var list))
            rejected[platformCode] = list = [];

        // Blank nicknames are skipped and the rest are normalized before the duplicate check, so
        // two spellings that normalize alike are stored once.
        foreach (var n in nicknames.Where(n => !string.IsNullOrWhiteSpace(n))
                                    .Select(PlayerId.Normalize))
        {
            if (!list.Contains(n)) list.Add(n);
        }

        // The whole map is rewritten even when no nickname was added, and a room with no valid
        // nickname is still saved as an empty list.
        Set(RejectedNicknamesKey, JsonSerializer.Serialize(rejected));
    }

    private Dictionary<string, List<string>> ReadRejected()
    {
        var raw = Get(RejectedNicknamesKey);
        if (string.IsNullOrWhiteSpace(raw))
            return new Dictionary<string, List<string>>(StringComparer.Ordinal);

        try
        {
            // The parsed map is copied into an ordinal dictionary so room codes compare the same
            // way as in the other nickname methods. A JSON null or unreadable text gives an empty
            // map.
            return JsonSerializer.Deserialize<Dictionary<string, List<string>>>(raw) is { } map
                ? new Dictionary<string, List<string>>(map, StringComparer.Ordinal)
                : new Dictionary<string, List<string>>(StringComparer.Ordinal);
        }
        catch (JsonException)
        {
            return new Dictionary<string, List<string>>(StringComparer.Ordinal);
        }
    }

    /// <summary>Tema grafico attivo: <c>light</c> (default), <c>dark</c> o <c>auto</c>.</summary>
    public string GetTheme() => Get(ThemeKey) is { } t && ValidThemes.Contains(t) ? t : "light";

    /// <summary>Salva il tema grafico; valori non previsti vengono ignorati.</summary>
    public void SetTheme(string theme)
    {
        if (ValidThemes.Contains(theme))
            Set(ThemeKey, theme);
    }

    /// <summary>Lingua salvata, oppure <c>null</c> se non è mai stata scelta (al primo avvio).</summary>
    public string? GetLanguageCode() => Get(LanguageKey);

    /// <summary>Salva la lingua dell'interfaccia.</summary>
    public void SetLanguage(UiLanguage language) => Set(LanguageKey, UiLanguages.Code(language));

    /// <summary>Barra di navigazione fissa (<c>true</c>) o a scomparsa (default).</summary>
    public bool GetSidebarPinned() => Get(SidebarPinnedKey) == "1";

    /// <summary>Salva lo stato fissa/libera della barra di navigazione.</summary>
    public void SetSidebarPinned(bool pinned) => Set(SidebarPinnedKey, pinned ? "1" : "0");

    /// <summary>Formati chiusi dell'albero indicato; insieme vuoto se non salvato.</summary>
    public HashSet<string> GetClosedFormats(string key)
    {
        var raw = Get(key);
        if (string.IsNullOrWhiteSpace(raw)) return new HashSet<string>(StringComparer.Ordinal);

        try
        {
            return JsonSerializer.Deserialize<List<string>>(raw) is { } list
                ? new HashSet<string>(list, StringComparer.Ordinal)
                : new HashSet<string>(StringComparer.Ordinal);
        }
        catch (JsonException)
        {
            return new HashSet<string>(StringComparer.Ordinal);
        }
    }

    /// <summary>Chiude o riapre un formato nell'albero indicato; elenco in ordine stabile.</summary>
    public void SetFormatClosed(string key, string formatLabel, bool closed)
    {
        var set = GetClosedFormats(key);
        // Set.Add or Set.Remove returns false when nothing changed, and then the database write is
        // skipped.
        if (!(closed ? set.Add(formatLabel) : set.Remove(formatLabel))) return; // nessuna modifica reale

        // Labels are saved in ordinal order, so the same set always produces the same JSON text
        // whatever order it was edited in.
        Set(key, JsonSerializer.Serialize(set.OrderBy(x => x, StringComparer.Ordinal)));
    }

    /// <summary>Soglia persistita dall'utente, oppure il default di versione se non ne è mai stata scelta una.</summary>
    public LogLevel GetLogMinLevel(LogLevel buildDefault)
        => Enum.TryParse<LogLevel>(Get(LogMinLevelKey), out var level) && Enum.IsDefined(level) ? level : buildDefault;

    /// <summary>Salva la soglia scelta dall'utente.</summary>
    public void SetLogMinLevel(LogLevel level) => Set(LogMinLevelKey, level.ToString());

    /// <summary>Barra laterale dei log aperta (<c>true</c>) o chiusa (default).</summary>
    public bool GetLogDrawerOpen() => Get(LogDrawerOpenKey) == "1";

    /// <summary>Salva lo stato aperta/chiusa della barra laterale dei log.</summary>
    public void SetLogDrawerOpen(bool open) => Set(LogDrawerOpenKey, open ? "1" : "0");

    /// <summary>
    /// Larghezza persistita della barra laterale dei log, limitata a [<see cref="LogDrawerWidthMin"/>,
    /// <see cref="LogDrawerWidthMax"/>]. <see cref="LogDrawerWidthDefault"/> se
    /// non è mai stata scelta una larghezza.
    /// </summary>
    public int GetLogDrawerWidth()
        => int.TryParse(Get(LogDrawerWidthKey), out var width)
            ? Math.Clamp(width, LogDrawerWidthMin, LogDrawerWidthMax)
            : LogDrawerWidthDefault;

    /// <summary>Salva la larghezza della barra laterale dei log, limitata a [min, max].</summary>
    public void SetLogDrawerWidth(int width)
        => Set(LogDrawerWidthKey, Math.Clamp(width, LogDrawerWidthMin, LogDrawerWidthMax).ToString());

    /// <summary>
    /// Consenso ai report anonimi persistito. <see cref="TelemetryConsent.Unknown"/> finché l'utente
    /// non ha fatto una scelta esplicita.
    /// </summary>
    public TelemetryConsent GetTelemetryConsent()
        => Get(TelemetryConsentKey) switch
        {
            "granted" => TelemetryConsent.Granted,
            "denied"  => TelemetryConsent.Denied,
            _         => TelemetryConsent.Unknown,
        };

    /// <summary>Salva il consenso scelto dall'utente. <paramref name="consent"/> non accetta mai <c>Unknown</c>.</summary>
    public void SetTelemetryConsent(TelemetryConsent consent)
    {
        // Unknown, or any other value, throws before the write, so the stored key only ever holds
        // "granted" or "denied".
        var code = consent switch
        {
            TelemetryConsent.Granted => "granted",
            TelemetryConsent.Denied  => "denied",
            _ => throw new ArgumentOutOfRangeException(nameof(consent), consent, "Si persiste solo una scelta esplicita."),
        };
        Set(TelemetryConsentKey, code);
    }

    /// <summary>
    /// Memoria della versione cliente: ultima versione nota e quando è stata conosciuta, oppure
    /// <c>null</c> se assente o illeggibile.
    /// </summary>
    public ClientVersionMemory? GetClientVersionMemory()
    {
        var raw = Get(ClientVersionMemoryKey);
        if (string.IsNullOrWhiteSpace(raw)) return null;

        StoredVersionMemory? stored;
        try
        {
            stored = JsonSerializer.Deserialize<StoredVersionMemory>(raw);
        }
        catch (JsonException)
        {
            return null;
        }

        // A record with no KnownAt is treated as no memory at all, even if a version string was
        // saved.
        if (stored is not { KnownAt: { } known }) return null;

        ClientVersion? latest = null;
        // A version string that does not parse leaves Latest null, but the memory is still
        // returned with its KnownAt time.
        if (stored.Latest is not null && ClientVersion.TryParse(stored.Latest, out var parsed))
            latest = parsed;

        return new ClientVersionMemory(latest, known);
    }

    /// <summary>Salva la memoria della versione cliente.</summary>
    public void SetClientVersionMemory(ClientVersionMemory memory)
    {
        // The version is stored as its string form and parsed again on read through
        // ClientVersion.TryParse.
        var stored = new StoredVersionMemory(memory.Latest?.ToString(), memory.KnownAt);
        Set(ClientVersionMemoryKey, JsonSerializer.Serialize(stored));
    }

    /// <summary>
    /// Consenso alla condivisione di mani con il fornitore AI, persistito. Vedi
    /// <see cref="HandSharingConsent"/>: senza una scelta esplicita il consenso è
    /// <see cref="HandSharingConsent.Unknown"/>.
    /// </summary>
    public HandSharingConsent GetHandSharingConsent()
        => Get(HandSharingConsentKey) switch
        {
            "granted" => HandSharingConsent.Granted,
            "denied"  => HandSharingConsent.Denied,
            _         => HandSharingConsent.Unknown,
        };

    /// <summary>Salva il consenso scelto dall'utente. <paramref name="consent"/> non accetta mai <c>Unknown</c>.</summary>
    public void SetHandSharingConsent(HandSharingConsent consent)
    {
        var code = consent switch
        {
            HandSharingConsent.Granted => "granted",
            HandSharingConsent.Denied  => "denied",
            _ => throw new ArgumentOutOfRangeException(nameof(consent), consent, "Si persiste solo una scelta esplicita."),
        };
        Set(HandSharingConsentKey, code);
    }

    /// <summary>
    /// Numero locale delle analisi AI eseguite. In assenza o valore non valido <c>0</c>.
    /// </summary>
    public int GetAnalysesDone()
        => int.TryParse(Get(AnalysesDoneKey), System.Globalization.NumberStyles.Integer,
               System.Globalization.CultureInfo.InvariantCulture, out var n) && n > 0
            ? n
            : 0;

    /// <summary>Incrementa il contatore delle analisi AI eseguite.</summary>
    public void IncrementAnalysesDone()
        => Set(AnalysesDoneKey,
            (GetAnalysesDone() + 1).ToString(System.Globalization.CultureInfo.InvariantCulture));

    /// <summary>
    /// Coda delle richieste AI ancora in attesa, letta dalla configurazione — vedi
    /// <see cref="PendingAnalysisFormat"/> per il formato.
    /// </summary>
    public IReadOnlyList<PendingAnalysisRequest> GetPendingAnalyses()
        => PendingAnalysisFormat.Parse(Get(PendingAnalysesKey));

    /// <summary>
    /// Aggiunge una richiesta in fondo alla coda persistita, deduplicando per
    /// <see cref="PendingAnalysisRequest.RequestId"/>: ripetere l'aggiunta di una stessa richiesta
    /// non crea righe doppie.
    /// </summary>
    public void AddPendingAnalysis(PendingAnalysisRequest pending)
    {
        // Any earlier entry with the same RequestId is taken out first, so adding it again moves
        // that request to the end of the queue with the new data.
        var current = GetPendingAnalyses().Where(p => p.RequestId != pending.RequestId).ToList();
        current.Add(pending);
        Set(PendingAnalysesKey, PendingAnalysisFormat.Serialize(current));
    }

    /// <summary>
    /// Toglie la voce con il RequestId dato dalla coda persistita, se presente. Se nessuna voce
    /// corrisponde non tocca la configurazione.
    /// </summary>
    public void RemovePendingAnalysis(Guid requestId)
    {
        var current = GetPendingAnalyses();
        var updated = current.Where(p => p.RequestId != requestId).ToList();
        // The counts match only when no entry had that RequestId; in that case the write is
        // skipped.
        if (updated.Count == current.Count) return;
        Set(PendingAnalysesKey, PendingAnalysisFormat.Serialize(updated));
    }

    /// <summary>Utenza indicata dall'utente, oppure <c>null</c> se non è mai stata indicata.</summary>
    public string? GetAccountUsername() => Get(AccountUsernameKey);

    /// <summary>Salva l'utenza indicata dall'utente.</summary>
    public void SetAccountUsername(string username) => Set(AccountUsernameKey, username);

    /// <summary>Chiave della lista ordinata dei codici dei riquadri HUD.</summary>
    public const string HudStatCodesKey = "hud_stat_codes";

    /// <summary>Chiave della mappa JSON codice→etichetta dei riquadri HUD.</summary>
    public const string HudStatLabelsKey = "hud_stat_labels";

    /// <summary>Default dei codici dei riquadri HUD (VPIP/PFR/gap).</summary>
    public static readonly IReadOnlyList<string> DefaultHudStatCodes = ["VPIP", "PFR", "PREFLOP_GAP"];

    /// <summary>Codici dei riquadri HUD configurati, o <see cref="DefaultHudStatCodes"/> se assenti.</summary>
    public IReadOnlyList<string> GetHudStatCodes()
    {
        var raw = Get(HudStatCodesKey);
        if (string.IsNullOrWhiteSpace(raw)) return DefaultHudStatCodes;
        try
        {
            // An empty list, or one with a blank code, falls back to the whole default set instead
            // of being filtered.
            return JsonSerializer.Deserialize<List<string>>(raw) is { Count: > 0 } codes
                   && codes.TrueForAll(c => !string.IsNullOrWhiteSpace(c))
                ? codes
                : DefaultHudStatCodes;
        }
        catch (JsonException)
        {
            return DefaultHudStatCodes;
        }
    }

    /// <summary>Salva l'elenco ordinato dei codici dei riquadri HUD.</summary>
    public void SetHudStatCodes(IEnumerable<string> codes)
        => Set(HudStatCodesKey, JsonSerializer.Serialize(codes.ToList()));

    /// <summary>
    /// Etichette personalizzate dei riquadri HUD (codice→etichetta), vuoto se assenti.
    /// </summary>
    public IReadOnlyDictionary<string, string> GetHudStatLabels()
    {
        var raw = Get(HudStatLabelsKey);
        if (string.IsNullOrWhiteSpace(raw)) return new Dictionary<string, string>(StringComparer.Ordinal);
        try
        {
            // Values read here are neither filtered nor trimmed. A JSON null gives an empty map.
            return JsonSerializer.Deserialize<Dictionary<string, string>>(raw)
                   ?? new Dictionary<string, string>(StringComparer.Ordinal);
        }
        catch (JsonException)
        {
            return new Dictionary<string, string>(StringComparer.Ordinal);
        }
    }

    /// <summary>Salva la mappa codice→etichetta dei riquadri HUD.</summary>
    public void SetHudStatLabels(IReadOnlyDictionary<string, string> labels)
        => Set(HudStatLabelsKey, JsonSerializer.Serialize(labels));

    /// <summary>Chiave della lista Id dei tutorial già mostrati.</summary>
    public const string TutorialSeenKey = "tutorial_seen";

    /// <summary>Id dei tutorial segnalati come visti (JSON array, ordine di apparizione).</summary>
    public IReadOnlyList<string> GetTutorialSeen()
    {
        var raw = Get(TutorialSeenKey);
        if (string.IsNullOrWhiteSpace(raw)) return [];
        try
        {
            // Blank ids are dropped, and the rest keep the order in which they were marked.
            return JsonSerializer.Deserialize<List<string>>(raw) is { } ids
                ? ids.FindAll(id => !string.IsNullOrWhiteSpace(id))
                : [];
        }
        catch (JsonException)
        {
            return [];
        }
    }

    /// <summary>Vero se il tutorial indicato è già stato mostrato all'utente.</summary>
    public bool IsTutorialSeen(string id) => GetTutorialSeen().Contains(id, StringComparer.Ordinal);

    /// <summary>Segna un tutorial come visto (idempotente).</summary>
    public void MarkTutorialSeen(string id)
    {
        // Blank ids are never stored. An id that is already present causes no write at all.
        if (string.IsNullOrWhiteSpace(id)) return;
        var seen = GetTutorialSeen();
        if (seen.Contains(id, StringComparer.Ordinal)) return;
        Set(TutorialSeenKey, JsonSerializer.Serialize(seen.Append(id).ToList()));
    }

    /// <summary>
    /// Ripristina la comparsa dei tutorial: tutti tranne quello di primo avvio, che resta segnato
    /// come visto se lo era già.
    /// </summary>
    public void ResetTutorials()
    {
        var firstRun = IsTutorialSeen("first-run");
        // Only "first-run" can survive a reset, and only if it was already marked as seen; every
        // other id is cleared.
        var kept = firstRun ? new List<string> { "first-run" } : [];
        Set(TutorialSeenKey, JsonSerializer.Serialize(kept));
    }
}
