/*
 * Wraps the cloud backend's PostgREST endpoints in typed calls: device registration and
 * active-device claim, baseline and total counter pulls, a delta push through an RPC, player
 * notes, hero nicknames, stat contexts and bankroll rows. Every request passes through AddHeaders,
 * which attaches the anon key and the caller's bearer token. The only state is the injected
 * HttpClient and config, so calls have no required order, except that GetPlatformMapAsync must
 * first supply the id-to-code map that the notes and hero-nickname calls use to translate
 * platform_id both ways. Pulls of counters, notes, contexts and bankroll rows walk 1000-row pages
 * with Range headers until a short page arrives, and row JSON becomes records through tolerant
 * helpers that default missing fields. Failures become SyncException carrying the response's code
 * field, except in PushDeltasAsync and ClaimActiveDeviceAsync, which return result objects instead
 * of throwing.
 */
using System.Net.Http.Json;
using System.Runtime.CompilerServices;
using System.Text.Json;
using MelraNo.Cloud.Auth;
using MelraNo.Core.Sync;

namespace MelraNo.Cloud.Sync;

/// <summary>Client HTTP del routing sync verso Supabase.
/// Espone @code{ISyncClient}: registra il device, paginata la baseline via PostgREST Range,
/// e invia push_deltas. Stateless; il sync state lo orchestra un service separato.</summary>
public sealed class SyncClient : ISyncClient
{
    /// <summary>
    /// Injected client used for every request; the class does not dispose it, and each URL is built
    /// in full from _config.RestUrl.
    /// </summary>
    private readonly HttpClient _http;
    /// <summary>
    /// Supplies RestUrl, the prefix of every endpoint, and AnonKey, which is sent as the apikey
    /// header.
    /// </summary>
    private readonly SupabaseConfig _config;

    public SyncClient(HttpClient http, SupabaseConfig config)
    {
        _http = http;
        _config = config;
    }

    // === sync nel normale utilizzo — pull platform map ======================
    /// Carica `platforms(id, code)` per decodificare i `platform_id` numerici ricevuti dal
    /// backend in codici stringa. Usato dal divide-by-in-memory per note + hero nickname.
    public async Task<IReadOnlyDictionary<int, string>> GetPlatformMapAsync(
        string accessToken, CancellationToken ct = default)
    {
        // A single unpaginated GET: the whole platforms table is read from one response.
        var url = _config.RestUrl + "/platforms?select=id,code";
        var json = await GetOrThrowAsync(url, accessToken, "platforms", ct);

        var map = new Dictionary<int, string>();
        using var doc = JsonDocument.Parse(json);
        foreach (var row in doc.RootElement.EnumerateArray())
        {
            // Rows lacking id, or whose code is not a JSON string, are skipped instead of failing
            // the whole map; GetInt32 still expects id to be an integer that fits in int.
            if (row.TryGetProperty("id", out var idEl) &&
                row.TryGetProperty("code", out var codeEl) &&
                codeEl.ValueKind == JsonValueKind.String)
            {
                // Indexer assignment, so a repeated id keeps the last code seen instead of
                // throwing as Add would.
                map[idEl.GetInt32()] = codeEl.GetString()!;
            }
        }
        return map;
    }

    // === sync nel normale utilizzo — resolve context id ======================
    /// Cerca l'id @c stat_contexts.id corrispondente ad un @c contextHash.
    /// @c null se il context non è ancora stato mai creato dal desktop.
    public async Task<string?> ResolveContextIdAsync(
        string accessToken, string contextHash, CancellationToken ct = default)
    {
        // The hash is percent-escaped so that characters such as & or = inside it cannot break the
        // eq. filter or the query string.
        var url = _config.RestUrl +
            "/stat_contexts?context_hash=eq." + Uri.EscapeDataString(contextHash) +
            "&select=id";

        var json = await GetOrThrowAsync(url, accessToken, "stat_contexts", ct);
        using var doc = JsonDocument.Parse(json);
        var root = doc.RootElement;
        // A non-array body and an empty array both mean no matching context and yield null instead
        // of an error; only the first matching row is read.
        if (root.ValueKind != JsonValueKind.Array || root.GetArrayLength() == 0)
            return null;
        // `id` di stat_contexts è il JSON-shortid: non è un UUID,
        // perciò va letto come stringa, non con TryGetGuid.
        return root[0].TryGetProperty("id", out var idEl) ? idEl.GetString() : null;
    }

    // === Bankroll sync sul cloud — listing dei context cloud ===============
    /// Tutti i context cloud visibili a questo utente. Il RLS di Supabase filtra
    /// per @c account_id anche senza predicati esplicativi. Usato dal pull iniziale
    /// baseline/totale e dalla soglia hero-bankroll per riscoprire context creati
    /// altrove (mobile/web/altro device).
    public async Task<IReadOnlyList<CloudContext>> ListContextsAsync(
        string accessToken, CancellationToken ct = default)
    {
        // order=id gives PagedRowsAsync a stable row order, so consecutive Range windows neither
        // skip nor repeat contexts.
        string url = _config.RestUrl + "/stat_contexts?select=id,context_hash,context_json&order=id";
        var list = new List<CloudContext>();
        await foreach (var row in PagedRowsAsync(url, accessToken, "stat_contexts", ct)
                                   .ConfigureAwait(false))
        {
            // A missing id or hash becomes an empty string through StringProp; context_json is
            // kept as raw JSON text rather than parsed, and an absent column yields an empty
            // string.
            list.Add(new CloudContext(
                Id:          StringProp(row, "id"),
                Hash:        StringProp(row, "context_hash"),
                Json:        row.TryGetProperty("context_json", out var cj) ? cj.GetRawText() : ""));
        }
        return list;
    }

    // === ISyncClient ========================================================
    public async Task EnsureDeviceAsync(
        string accessToken, string deviceId, string accountId, CancellationToken ct = default)
    {
        // A non-success status throws SyncException with the backend code, while
        // HttpRequestException maps to code network and TaskCanceledException to timeout; the
        // SyncException thrown inside the try is not matched by these clauses and reaches the
        // caller unchanged.
        try
        {
            var url = _config.RestUrl + "/devices";
            using var req = new HttpRequestMessage(HttpMethod.Post, url);
            // The anonymous object's property names are the devices column names sent in the JSON
            // body.
            req.Content = JsonContent.Create(new { device_id = deviceId, account_id = accountId });
            AddHeaders(req, accessToken);
            // Idempotente: se la riga esiste già, non la modifichiamo.
            req.Headers.TryAddWithoutValidation("Prefer", "resolution=ignore-duplicates,return=minimal");
            using var resp = await _http.SendAsync(req, ct).ConfigureAwait(false);
            if (!resp.IsSuccessStatusCode)
                throw new SyncException(ErrorCode(await resp.Content.ReadAsStringAsync(ct).ConfigureAwait(false)),
                    "Registrazione device non riuscita.");
        }
        catch (HttpRequestException ex) { throw new SyncException("network", "Connessione al server non riuscita: " + ex.Message); }
        catch (TaskCanceledException) { throw new SyncException("timeout", "Richiesta scaduta."); }
    }

    /// <summary>
    /// Page size shared by every paginated read here; it sets the width of the Range window (offset
    /// to offset + 999) and is also the short-page threshold that ends each loop.
    /// </summary>
    private const int BaselinePage = 1000;
    /// <summary>
    /// Embeds the related cloud_players and metric_catalog rows in each counter row;
    /// ParseBaselineBatch relies on these embedded names and the fields listed inside them.
    /// </summary>
    private const string BaselineSelect = "num,den,cloud_players(platform_id,nickname_norm,nickname_raw),metric_catalog(code)";

    public Task<IReadOnlyList<BaselineRow>> PullBaselineAsync(
        string accessToken, string deviceId, string contextId, CancellationToken ct = default)
    {
        // Counters snapshotted for one device in one context; both ids are escaped before they go
        // into eq. filters.
        string url = $"{_config.RestUrl}/device_snapshot_counters" +
                     $"?device_id=eq.{Uri.EscapeDataString(deviceId)}&context_id=eq.{Uri.EscapeDataString(contextId)}&select={BaselineSelect}" +
                     "&order=player_id,metric_id";
        return PullRowsPaginatedAsync(url, accessToken, "baseline", ct);
    }

    /// <summary>
    /// Same select and parsing as PullBaselineAsync, but on player_metric_counters filtered only by
    /// context, so rows are not limited to one device.
    /// </summary>
    public Task<IReadOnlyList<BaselineRow>> PullTotalAsync(
        string accessToken, string contextId, CancellationToken ct = default)
    {
        string url = $"{_config.RestUrl}/player_metric_counters" +
                     $"?context_id=eq.{Uri.EscapeDataString(contextId)}&select={BaselineSelect}" +
                     "&order=player_id,metric_id";
        return PullRowsPaginatedAsync(url, accessToken, "totale", ct);
    }

    /// <summary>
    /// Shared paging loop for PullBaselineAsync and PullTotalAsync; label changes only the error
    /// message.
    /// </summary>
    private async Task<IReadOnlyList<BaselineRow>> PullRowsPaginatedAsync(
        string url, string accessToken, string label, CancellationToken ct)
    {
        var rows = new List<BaselineRow>();
        // Pages of 1000 rows are requested with a PostgREST Range header. A page with fewer than
        // 1000 counted rows ends the loop. The caller's URL carries the order that keeps pages
        // stable. A result that is an exact multiple of 1000 costs one extra request
        // that returns an empty page.
        for (int offset = 0; ; offset += BaselinePage)
        {
            string json;
            try
            {
                using var req = new HttpRequestMessage(HttpMethod.Get, url);
                AddHeaders(req, accessToken);
                req.Headers.TryAddWithoutValidation("Range-Unit", "items");
                // Inclusive window: offset 0 sends 0-999, and offset 2000 sends 2000-2999.
                req.Headers.TryAddWithoutValidation("Range", $"{offset}-{offset + BaselinePage - 1}");
                using var resp = await _http.SendAsync(req, ct).ConfigureAwait(false);
                // The body is read before the status check so that a failed response can still
                // yield the backend's code field.
                json = await resp.Content.ReadAsStringAsync(ct).ConfigureAwait(false);
                if (!resp.IsSuccessStatusCode)
                    throw new SyncException(ErrorCode(json), $"Lettura {label} non riuscita.");
            }
            catch (HttpRequestException ex) { throw new SyncException("network", "Connessione al server non riuscita: " + ex.Message); }
            catch (TaskCanceledException) { throw new SyncException("timeout", "Richiesta scaduta."); }

            // The returned count includes rows that ParseBaselineBatch skipped, so a full page of
            // 1000 server rows keeps the loop going even when fewer of them were kept.
            int parsed = ParseBaselineBatch(json, rows);
            if (parsed < BaselinePage) break;
        }
        return rows;
    }

    public async Task<SyncPushResult> PushDeltasAsync(
        string accessToken, PushPayload payload, CancellationToken ct = default)
    {
        try
        {
            var url = _config.RestUrl + "/rpc/push_deltas";
            using var req = new HttpRequestMessage(HttpMethod.Post, url);
            // Wrapped under p_payload, the argument name the RPC receives.
            req.Content = JsonContent.Create(new { p_payload = payload });
            AddHeaders(req, accessToken);
            using var resp = await _http.SendAsync(req, ct).ConfigureAwait(false);
            string json = await resp.Content.ReadAsStringAsync(ct).ConfigureAwait(false);
            // HTTP and transport failures come back as SyncPushResult values rather than
            // exceptions, unlike the other write methods.
            if (resp.IsSuccessStatusCode)
            {
                string? status = ReadString(json, "status");
                // Any success body whose status is not already_applied counts as applied; a
                // missing or non-numeric counters field reports 0, so {"counters":5} gives
                // Applied(5) and {} gives Applied(0).
                return status == "already_applied"
                    ? new SyncPushResult.AlreadyApplied()
                    : new SyncPushResult.Applied(ReadInt(json, "counters") ?? 0);
            }
            // Fallita: device_not_active ha un esito dedicato; il resto è un Error.
            string message = ReadString(json, "message") ?? "";
            // Ordinal substring test, so device_not_active is recognised wherever it appears in
            // the error message.
            if (message.Contains("device_not_active", StringComparison.Ordinal))
                return new SyncPushResult.DeviceNotActive();
            // An empty or missing message falls back to a fixed text; the code comes from the
            // body's code field or defaults to error.
            return new SyncPushResult.Failure(ErrorCode(json), message.Length > 0 ? message : "push_deltas non riuscito.");
        }
        catch (HttpRequestException ex) { return new SyncPushResult.Failure("network", "Connessione al server non riuscita: " + ex.Message); }
        catch (TaskCanceledException) { return new SyncPushResult.Failure("timeout", "Richiesta scaduta."); }
    }

    /// <summary>
    /// Any 2xx is Ok and its body is ignored; error statuses, network failures and timeouts all
    /// come back as CloudResult.Failure instead of exceptions.
    /// </summary>
    public async Task<CloudResult> ClaimActiveDeviceAsync(
        string accessToken, string deviceId, CancellationToken ct = default)
    {
        try
        {
            var url = _config.RestUrl + "/rpc/claim_active_device";
            using var req = new HttpRequestMessage(HttpMethod.Post, url);
            req.Content = JsonContent.Create(new { p_device_id = deviceId });
            AddHeaders(req, accessToken);
            using var resp = await _http.SendAsync(req, ct).ConfigureAwait(false);
            if (resp.IsSuccessStatusCode) return new CloudResult.Ok();
            return new CloudResult.Failure(
                ErrorCode(await resp.Content.ReadAsStringAsync(ct).ConfigureAwait(false)),
                "Claim del device attivo non riuscito.");
        }
        catch (HttpRequestException ex) { return new CloudResult.Failure("network", "Connessione al server non riuscita: " + ex.Message); }
        catch (TaskCanceledException) { return new CloudResult.Failure("timeout", "Richiesta scaduta."); }
    }

    // === Note sync = push bidirezionale =====================================
    public async Task PushNotesAsync(
        string accessToken,
        string accountId,
        IReadOnlyList<CloudNote> notes,
        IReadOnlyDictionary<int, string> platformMap,
        CancellationToken ct = default)
    {
        // An empty list returns before any lookup or request.
        if (notes.Count == 0) return;

        // Reverse map platformCode → platformId per ogni note. Nota senza
        // platformId noto (es. nuova piattaforma non ancora seedata nel
        // cloud) viene skippata.
        var reverse = new Dictionary<string, int>(StringComparer.Ordinal);
        // Inverts the platform map; if two ids share a code, only one of them is kept for that
        // code.
        foreach (var (id, code) in platformMap) reverse[code] = id;

        var rows = new List<object>(notes.Count);
        foreach (var n in notes)
        {
            // Notes whose platform code is not in the map are dropped silently, with no report to
            // the caller.
            if (!reverse.TryGetValue(n.PlatformCode, out int pid)) continue;
            rows.Add(new
            {
                account_id      = accountId,
                platform_id     = pid,
                nickname_raw    = n.NicknameRaw,
                nickname_norm   = n.NicknameNorm,
                // note e note_updated_at passati as-is: null propaga il CLEAR
                // (azzera la nota cloud). Mai "" — vedi CloudNote e NoteCodec.
                note            = n.Note,
                note_updated_at = n.NoteUpdatedAt,
            });
        }
        // When every note was dropped, no request is sent.
        if (rows.Count == 0) return;

        try
        {
            // on_conflict names the unique key for the upsert, so an existing player row for the
            // same account, platform and normalized nickname is updated instead of duplicated.
            var qs = "?on_conflict=account_id,platform_id,nickname_norm";
            var url = _config.RestUrl + "/cloud_players" + qs;
            using var req = new HttpRequestMessage(HttpMethod.Post, url);
            req.Content = JsonContent.Create(rows); // JSON array top-level
            AddHeaders(req, accessToken);
            // merge-duplicates turns the POST into an upsert that overwrites the sent columns;
            // return=minimal asks the server for no response body.
            req.Headers.TryAddWithoutValidation("Prefer", "resolution=merge-duplicates,return=minimal");
            using var resp = await _http.SendAsync(req, ct).ConfigureAwait(false);
            if (!resp.IsSuccessStatusCode)
                throw new SyncException(ErrorCode(await resp.Content.ReadAsStringAsync(ct).ConfigureAwait(false)),
                    "Push note non riuscito.");
        }
        catch (HttpRequestException ex) { throw new SyncException("network", "Connessione al server non riuscita: " + ex.Message); }
        catch (TaskCanceledException) { throw new SyncException("timeout", "Richiesta scaduta."); }
    }

    public async Task<IReadOnlyList<CloudNote>> PullNotesAsync(
        string accessToken,
        IReadOnlyDictionary<int, string> platformMap,
        CancellationToken ct = default)
    {
        // The filter is on note_updated_at only, so rows with a null note but a set timestamp are
        // included and surface as Note null; ordering by the upsert key keeps Range pages stable.
        var url = $"{_config.RestUrl}/cloud_players" +
                  $"?note_updated_at=not.is.null" +
                  $"&select=platform_id,nickname_norm,nickname_raw,note,note_updated_at" +
                  $"&order=account_id,platform_id,nickname_norm";
        var notes = new List<CloudNote>();
        // Same Range paging as PullRowsPaginatedAsync, kept separate because each page goes
        // through ParseNotesBatch with the platform map.
        for (int offset = 0; ; offset += BaselinePage)
        {
            string json;
            try
            {
                using var req = new HttpRequestMessage(HttpMethod.Get, url);
                AddHeaders(req, accessToken);
                req.Headers.TryAddWithoutValidation("Range-Unit", "items");
                req.Headers.TryAddWithoutValidation("Range", $"{offset}-{offset + BaselinePage - 1}");
                using var resp = await _http.SendAsync(req, ct).ConfigureAwait(false);
                json = await resp.Content.ReadAsStringAsync(ct).ConfigureAwait(false);
                if (!resp.IsSuccessStatusCode)
                    throw new SyncException(ErrorCode(json), "Lettura note non riuscita.");
            }
            catch (HttpRequestException ex) { throw new SyncException("network", "Connessione al server non riuscita: " + ex.Message); }
            catch (TaskCanceledException) { throw new SyncException("timeout", "Richiesta scaduta."); }

            int parsed = ParseNotesBatch(json, platformMap, notes);
            // parsed counts every row on the page, including those dropped for an unknown
            // platform, so only a page that is actually short ends the loop.
            if (parsed < BaselinePage) break;
        }
        return notes;
    }

    // === hero nickname propagation (hero_nickname profile setting) ===============
    /// Pull del nickname hero (cloud_players.nickname_raw) per ogni piattaforma
    /// in cui il cloud ha il flag is_hero=true. Tipicamente 0 o 1 riga
    /// (hero_to_cloud_player upsert solo quello della piattaforma corrente);
    /// possiamo leggerne di più se multi-hero in futuro. Usato da
    /// PullAccountSettingsAsync al primo login su un nuovo device per
    /// pre-popolare profile_settings.hero_nickname.
    public async Task<IReadOnlyDictionary<string, string>> PullHeroNicknamesAsync(
        string accessToken,
        IReadOnlyDictionary<int, string> platformMap,
        CancellationToken ct = default)
    {
        // A single unpaginated GET restricted to rows flagged is_hero.
        var url = _config.RestUrl + "/cloud_players?is_hero=eq.true&select=platform_id,nickname_raw";
        var json = await GetOrThrowAsync(url, accessToken, "nickname", ct).ConfigureAwait(false);

        var map = new Dictionary<string, string>(StringComparer.Ordinal);
        using var doc = JsonDocument.Parse(json);
        // A non-array body yields an empty map instead of an error.
        if (doc.RootElement.ValueKind != JsonValueKind.Array) return map;
        foreach (var row in doc.RootElement.EnumerateArray())
        {
            if (!row.TryGetProperty("platform_id", out var pidEl) ||
                pidEl.ValueKind != JsonValueKind.Number) continue;
            // Rows with a non-numeric platform_id, or one missing from platformMap, are skipped,
            // so the result is keyed by platform code only.
            if (!platformMap.TryGetValue(pidEl.GetInt32(), out var code)) continue;
            string nick = StringProp(row, "nickname_raw");
            // Empty or whitespace nicknames are ignored, which leaves that platform absent from
            // the map.
            if (string.IsNullOrWhiteSpace(nick)) continue;
            // If several hero rows share a platform, the last one in the response wins.
            map[code] = nick;
        }
        return map;
    }

    // === bankroll cloud sync ==================================================
    /// Push wrapper batch per bankroll_movements + bankroll_snapshots.
    /// LWW on updated_at via PostgREST on_conflict=id (RLS scoped per account_id).
    /// Idempotent: replays of the same row body produce the same row.
    public async Task PushBankrollAsync(
        string accessToken,
        string accountId,
        IReadOnlyList<BankrollMovementRow> movements,
        IReadOnlyList<BankrollSnapshotRow> snapshots,
        CancellationToken ct = default)
    {
        // Movements are sent before snapshots, so a failure on movements throws and the snapshots
        // are not pushed; an empty list sends no request for its table.
        if (movements.Count > 0)
        {
            var rows = movements.Select(m => (object)new
            {
                // id is the on_conflict key used by UpsertRowsAsync; account_id comes from the
                // method argument, not from the row.
                id            = m.Id,
                account_id    = accountId,
                platform_code = m.PlatformCode,
                movement_type = m.MovementType,
                amount_cents  = m.AmountCents,
                currency      = m.Currency,
                occurred_at   = m.OccurredAt,
                note          = m.Note,
                created_at    = m.CreatedAt,
                updated_at    = m.UpdatedAt,
                deleted_at    = m.DeletedAt
            }).ToList();
            await UpsertRowsAsync("bankroll_movements", accessToken, rows, ct).ConfigureAwait(false);
        }
        if (snapshots.Count > 0)
        {
            var rows = snapshots.Select(s => (object)new
            {
                id            = s.Id,
                account_id    = accountId,
                platform_code = s.PlatformCode,
                balance_cents = s.BalanceCents,
                snapshot_at   = s.SnapshotAt,
                note          = s.Note,
                created_at    = s.CreatedAt,
                updated_at    = s.UpdatedAt,
                deleted_at    = s.DeletedAt
            }).ToList();
            await UpsertRowsAsync("bankroll_snapshots", accessToken, rows, ct).ConfigureAwait(false);
        }
    }

    /// <summary>
    /// Shared bankroll upsert: POSTs the whole list as one top-level JSON array, and on a conflict
    /// over id the incoming row is merged into the existing one.
    /// </summary>
    private async Task UpsertRowsAsync(string table,
                                       string accessToken,
                                       List<object> rows,
                                       CancellationToken ct)
    {
        try
        {
            var url = _config.RestUrl + "/" + table + "?on_conflict=id";
            using var req = new HttpRequestMessage(HttpMethod.Post, url);
            req.Content = JsonContent.Create(rows);
            AddHeaders(req, accessToken);
            req.Headers.TryAddWithoutValidation("Prefer", "resolution=merge-duplicates,return=minimal");
            using var resp = await _http.SendAsync(req, ct).ConfigureAwait(false);
            if (!resp.IsSuccessStatusCode)
                throw new SyncException(ErrorCode(await resp.Content.ReadAsStringAsync(ct).ConfigureAwait(false)),
                    "Push " + table + " non riuscito.");
        }
        catch (HttpRequestException ex) { throw new SyncException("network", "Connessione al server non riuscita: " + ex.Message); }
        catch (TaskCanceledException) { throw new SyncException("timeout", "Richiesta scaduta."); }
    }

    /// Pull wrapper bankroll: REST tutte le righe dell'account (RLS).
    /// Ritorna entrambe le tabelle in una sola chiamata. Soft-deleted inclusi:
    /// il merge LWW li gestisce trasparentemente come ogni altra riga.
    public async Task<(IReadOnlyList<BankrollMovementRow> Movements,
                       IReadOnlyList<BankrollSnapshotRow> Snapshots)>
        PullBankrollAsync(string accessToken, CancellationToken ct = default)
    {
        var movements = new List<BankrollMovementRow>();
        // select RIDOTTO: niente account_id/raw_json, che il merge non usa.
        string mvUrl = _config.RestUrl + "/bankroll_movements" +
            "?select=id,platform_code,movement_type,amount_cents,currency,occurred_at,note,created_at,updated_at,deleted_at" +
            "&order=id"; // ordine stabile per la paginazione (senza, gli offset si duplicherebbero)
        // Movements are read to the end before the snapshot requests begin, so the two tables are
        // fetched one after the other.
        await foreach (var row in PagedRowsAsync(mvUrl, accessToken,
                                                 "bankroll_movements", ct).ConfigureAwait(false))
        {
            // amount_cents must be present and numeric, because GetProperty and GetInt64 throw on
            // a missing or non-numeric value, unlike StringProp, which defaults to an empty
            // string.
            movements.Add(new BankrollMovementRow(
                Id:           StringProp(row, "id"),
                PlatformCode: StringProp(row, "platform_code"),
                MovementType: StringProp(row, "movement_type"),
                AmountCents:  row.GetProperty("amount_cents").GetInt64(),
                Currency:     StringProp(row, "currency"),
                OccurredAt:   StringProp(row, "occurred_at"),
                Note:         NullableStringProp(row, "note"),
                CreatedAt:    StringProp(row, "created_at"),
                UpdatedAt:    StringProp(row, "updated_at"),
                DeletedAt:    NullableStringProp(row, "deleted_at")));
        }
        // Snapshots use the same order=id paging as movements.
        var snapshots = new List<BankrollSnapshotRow>();
        string snUrl = _config.RestUrl + "/bankroll_snapshots" +
            "?select=id,platform_code,balance_cents,snapshot_at,note,created_at,updated_at,deleted_at" +
            "&order=id";
        await foreach (var row in PagedRowsAsync(snUrl, accessToken,
                                                 "bankroll_snapshots", ct).ConfigureAwait(false))
        {
            // balance_cents is read with the same strictness as amount_cents; note and deleted_at
            // stay null when absent, so a missing deletion mark is not turned into an empty
            // string.
            snapshots.Add(new BankrollSnapshotRow(
                Id:           StringProp(row, "id"),
                PlatformCode: StringProp(row, "platform_code"),
                BalanceCents: row.GetProperty("balance_cents").GetInt64(),
                SnapshotAt:   StringProp(row, "snapshot_at"),
                Note:         NullableStringProp(row, "note"),
                CreatedAt:    StringProp(row, "created_at"),
                UpdatedAt:    StringProp(row, "updated_at"),
                DeletedAt:    NullableStringProp(row, "deleted_at")));
        }
        return (movements, snapshots);
    }

    /// Pull paginato generico per tabelle RLS-scoped. Ogni tabella ha il
    /// proprio @p label (per messaggi d'errore). Restituiamo @c JsonElement
    /// grezzi perché la shape cambia troppo per tenere un tipo condiviso.
    private async IAsyncEnumerable<JsonElement> PagedRowsAsync(
        string url, string accessToken, string label,
        [EnumeratorCancellation] CancellationToken ct)
    {
        // Pages are fetched lazily: the next request goes out only when the consumer moves past
        // the last row of the current page, and stopping early sends no further requests.
        for (int offset = 0; ; offset += BaselinePage)
        {
            string json;
            try
            {
                using var req = new HttpRequestMessage(HttpMethod.Get, url);
                AddHeaders(req, accessToken);
                req.Headers.TryAddWithoutValidation("Range-Unit", "items");
                req.Headers.TryAddWithoutValidation("Range", $"{offset}-{offset + BaselinePage - 1}");
                using var resp = await _http.SendAsync(req, ct).ConfigureAwait(false);
                json = await resp.Content.ReadAsStringAsync(ct).ConfigureAwait(false);
                if (!resp.IsSuccessStatusCode)
                    throw new SyncException(ErrorCode(json), $"Lettura {label} non riuscita.");
            }
            catch (HttpRequestException ex) { throw new SyncException("network", "Connessione al server non riuscita: " + ex.Message); }
            catch (TaskCanceledException) { throw new SyncException("timeout", "Richiesta scaduta."); }

            // Parsing happens after the try block because C# does not allow yield return inside a
            // try that has catch clauses.
            using var doc = JsonDocument.Parse(json);
            // A non-array body, such as an object, ends the enumeration quietly instead of
            // throwing.
            if (doc.RootElement.ValueKind != JsonValueKind.Array) yield break;
            int parsed = 0;
            foreach (var row in doc.RootElement.EnumerateArray())
            {
                parsed++;
                // Clona perché la JsonDocument della pagina viene disposed
                // prima che il chiamante abbia finito di usare la riga.
                yield return row.Clone();
            }
            // A page with fewer than 1000 rows ends the enumeration; a total that is an exact
            // multiple of 1000 costs one extra empty request.
            if (parsed < BaselinePage) yield break;
        }
    }

    /// <summary>
    /// Returns how many rows the page held, not how many notes were added, so paging follows the
    /// server's row count.
    /// </summary>
    private static int ParseNotesBatch(string json,
                                       IReadOnlyDictionary<int, string> platformMap,
                                       List<CloudNote> into)
    {
        using var doc = JsonDocument.Parse(json);
        if (doc.RootElement.ValueKind != JsonValueKind.Array) return 0;
        int count = 0;
        foreach (var row in doc.RootElement.EnumerateArray())
        {
            count++;
            if (!row.TryGetProperty("platform_id", out var pidEl) ||
                pidEl.ValueKind != JsonValueKind.Number) continue;
            // Rows whose platform_id is not in platformMap are counted but not added.
            if (!platformMap.TryGetValue(pidEl.GetInt32(), out var code)) continue;

            // note and note_updated_at use NullableStringProp, so a cleared note stays null
            // instead of becoming an empty string; the nicknames default to empty strings.
            into.Add(new CloudNote(
                PlatformCode:   code,
                NicknameNorm:   StringProp(row, "nickname_norm"),
                NicknameRaw:    StringProp(row, "nickname_raw"),
                Note:           NullableStringProp(row, "note"),
                NoteUpdatedAt:  NullableStringProp(row, "note_updated_at")));
        }
        return count;
    }

    /// <summary>
    /// Null for a missing property or any non-string value, JSON null included; used where null
    /// carries meaning.
    /// </summary>
    private static string? NullableStringProp(JsonElement obj, string name)
    {
        if (!obj.TryGetProperty(name, out var el) || el.ValueKind != JsonValueKind.String) return null;
        return el.GetString();
    }

    /// <summary>
    /// One GET that returns the raw body on success and otherwise throws SyncException with the
    /// backend code; transport errors map to network and cancellations to timeout.
    /// </summary>
    private async Task<string> GetOrThrowAsync(string url, string accessToken, string label, CancellationToken ct)
    {
        try
        {
            using var req = new HttpRequestMessage(HttpMethod.Get, url);
            AddHeaders(req, accessToken);
            using var resp = await _http.SendAsync(req, ct).ConfigureAwait(false);
            string json = await resp.Content.ReadAsStringAsync(ct).ConfigureAwait(false);
            if (!resp.IsSuccessStatusCode)
                throw new SyncException(ErrorCode(json), $"Lettura {label} non riuscita.");
            return json;
        }
        catch (HttpRequestException ex) { throw new SyncException("network", "Connessione al server non riuscita: " + ex.Message); }
        catch (TaskCanceledException) { throw new SyncException("timeout", "Richiesta scaduta."); }
    }

    /// <summary>
    /// apikey carries the anon key from config and Authorization carries the user's access token;
    /// TryAddWithoutValidation adds the values without HttpClient's header-format checks.
    /// </summary>
    private void AddHeaders(HttpRequestMessage req, string accessToken)
    {
        req.Headers.TryAddWithoutValidation("apikey", _config.AnonKey);
        req.Headers.TryAddWithoutValidation("Authorization", "Bearer " + accessToken);
    }

    /// <summary>
    /// Turns one page of counter rows into BaselineRow records; rows lacking either embedded
    /// relation, a numeric platform_id or a non-empty metric code are skipped but still counted.
    /// </summary>
    private static int ParseBaselineBatch(string json, List<BaselineRow> into)
    {
        using var doc = JsonDocument.Parse(json);
        if (doc.RootElement.ValueKind != JsonValueKind.Array) return 0;
        int count = 0;
        foreach (var row in doc.RootElement.EnumerateArray())
        {
            count++;
            // Embedded relations may arrive as an object or an array, so Embedded normalizes them
            // before any field is read.
            var pl = Embedded(row, "cloud_players");
            var mc = Embedded(row, "metric_catalog");
            if (pl is null || mc is null) continue;
            if (!pl.Value.TryGetProperty("platform_id", out var pid) || pid.ValueKind != JsonValueKind.Number) continue;
            string? metric = mc.Value.TryGetProperty("code", out var code) && code.ValueKind == JsonValueKind.String
                ? code.GetString() : null;
            // Past this check metric is non-null and non-empty, which is what justifies the
            // null-forgiving operator below.
            if (string.IsNullOrEmpty(metric)) continue;
            // num and den default to 0 when missing or not numeric.
            into.Add(new BaselineRow(
                PlatformId: pid.GetInt32(),
                NicknameNorm: StringProp(pl.Value, "nickname_norm"),
                NicknameRaw: StringProp(pl.Value, "nickname_raw"),
                Metric: metric!,
                Num: LongProp(row, "num"),
                Den: LongProp(row, "den")));
        }
        return count;
    }

    /// Relazione embedded in risposta PostgREST: puo' arrivare come oggetto singolo o come array.
    private static JsonElement? Embedded(JsonElement row, string name)
    {
        if (!row.TryGetProperty(name, out var el)) return null;
        // A single embedded object is returned as it is.
        if (el.ValueKind == JsonValueKind.Object) return el;
        // For an array only the first element is used; an empty array, JSON null or any other kind
        // gives null.
        if (el.ValueKind == JsonValueKind.Array && el.GetArrayLength() > 0) return el[0];
        return null;
    }

    /// <summary>
    /// Gives an empty string, never null, for a missing or non-string property; callers that must
    /// tell absence apart use NullableStringProp.
    /// </summary>
    private static string StringProp(JsonElement obj, string name)
    {
        if (!obj.TryGetProperty(name, out var el) || el.ValueKind != JsonValueKind.String) return "";
        return el.GetString()!;
    }

    /// <summary>
    /// 0 for a missing or non-numeric property.
    /// </summary>
    private static long LongProp(JsonElement obj, string name)
    {
        if (!obj.TryGetProperty(name, out var el) || el.ValueKind != JsonValueKind.Number) return 0;
        return el.GetInt64();
    }

    /// <summary>
    /// Tolerant lookup for error and RPC bodies: null when the body is not valid JSON, is not an
    /// object, or lacks the field as a string.
    /// </summary>
    private static string? ReadString(string json, string field)
    {
        try
        {
            using var doc = JsonDocument.Parse(json);
            if (doc.RootElement.ValueKind != JsonValueKind.Object) return null;
            return doc.RootElement.TryGetProperty(field, out var el) && el.ValueKind == JsonValueKind.String
                ? el.GetString() : null;
        }
        catch (JsonException) { return null; }
    }

    /// <summary>
    /// Same tolerance as ReadString but for numbers; used to read the counters value of
    /// push_deltas.
    /// </summary>
    private static int? ReadInt(string json, string field)
    {
        try
        {
            using var doc = JsonDocument.Parse(json);
            return doc.RootElement.ValueKind == JsonValueKind.Object
                && doc.RootElement.TryGetProperty(field, out var el) && el.ValueKind == JsonValueKind.Number
                    ? el.GetInt32() : null;
        }
        catch (JsonException) { return null; }
    }

    /// <summary>
    /// Falls back to error when the body has no string code, for example an empty body or a
    /// non-JSON page.
    /// </summary>
    private static string ErrorCode(string json) => ReadString(json, "code") ?? "error";
}
