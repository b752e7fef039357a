using System.Globalization;
using Microsoft.Data.Sqlite;
using MelraNo.Core.Ai;
using MelraNo.Core.Hands;
using MelraNo.Core.Metrics;
using MelraNo.Core.Parsing;
using MelraNo.Core.Players;
using MelraNo.Core.Sync;

namespace MelraNo.Data;

/// <summary>
/// Imports hand histories into <see cref="PokerDatabase"/>. Accepts a
/// whole file or a block of hands; re-imports are harmless via
/// INSERT OR IGNORE on hand id.
/// </summary>
public sealed class HandImporter
{
    private readonly PokerDatabase _db;
    private readonly HandParserRegistry _parsers;
    private readonly MetricRegistry _metrics;
    private readonly HeroFilter _heroFilter;
    private readonly Func<int?>? _handCap;

    /// <param name="handCap">The optional storage cap: when set, a hand that would
    /// push the stored hand count over the cap is refused and counted instead of stored.
    /// The headroom is computed inside the insert transaction; null (the default) means
    /// no cap at all.</param>
    /// <param name="parsers">The full set of parsers to dispatch to. Each file and block
    /// is routed to the parser that recognises it.</param>
    public HandImporter(PokerDatabase db, HandParserRegistry parsers, MetricRegistry metrics, HeroFilter heroFilter, Func<int?>? handCap = null)
    {
        _db = db;
        _parsers = parsers;
        _metrics = metrics;
        _heroFilter = heroFilter;
        _handCap = handCap;
    }

    /// <summary>
    /// Single-parser constructor — wraps <paramref name="parser"/> in a
    /// one-entry registry.
    /// </summary>
    public HandImporter(PokerDatabase db, IHandHistoryParser parser, MetricRegistry metrics, HeroFilter heroFilter, Func<int?>? handCap = null)
        : this(db, new HandParserRegistry([parser]), metrics, heroFilter, handCap)
    {
    }

    public ImportResult ImportFiles(IEnumerable<string> fileTexts)
    {
        var all = new List<string>();
        // First foreign-brand code among the unrecognised files, reported when the
        // import itself names no unsupported platform.
        string? foreignBrand = null;
        foreach (var text in fileTexts)
        {
            // A file is one room's export: route it via its recognising parser and take its
            // hand blocks. A file no parser recognises contributes no blocks; only its
            // foreign brand is noted.
            var p = _parsers.RecognizeText(text);
            if (p is null)
            {
                // Only the first foreign brand found is kept; later unrecognised files cannot
                // replace it.
                foreignBrand ??= _parsers.DetectForeignBrand(text)?.Code;
            }
            else
                all.AddRange(p.SplitHands(text));
        }
        var result = ImportBlocks(all);
        // A foreign brand is reported only when the blocks themselves named no unsupported
        // platform, so the import's own finding takes precedence.
        return foreignBrand is not null && result.UnsupportedVariantPlatform is null
            ? result with { UnsupportedVariantPlatform = foreignBrand }
            : result;
    }

    /// <summary>
    /// Single-file variant of <see cref="ImportFiles"/> that preserves the
    /// <paramref name="sourceFile"/> label. A recognised file imports its hands;
    /// a file of a foreign brand is reported with that brand's code; anything
    /// else is classified as an unclaimed file.
    /// </summary>
    /// <param name="fileText">Raw file contents (any platform).</param>
    /// <param name="sourceFile">Best-effort source path, used for classifying an
    /// unclaimed file and for the hand <c>source_file</c> column.</param>
    /// <param name="expectedPlatform">The active parser's platform code, passed on
    /// to the classification of an unclaimed file.</param>
    public ImportResult ImportFile(string fileText, string? sourceFile = null, string? expectedPlatform = null)
    {
        var p = _parsers.RecognizeText(fileText);
        if (p is not null)
        {
            return ImportBlocks(p.SplitHands(fileText), sourceFile);
        }
        // A file of a foreign brand is reported as such, never classified as an unclaimed file.
        if (_parsers.DetectForeignBrand(fileText) is { } unclaimed)
        {
            // Brand detection runs before the unclaimed-file classification, so a foreign-brand
            // file never gets an unclaimed kind.
            return new ImportResult(0, 0, 0, 0, null, 0, 0, null, 0, unclaimed.Code, 0, UnclaimedFileKind.None, null, 0, null, 0, null);
        }
        var (kind, platform) = UnclaimedFile.Classify(_parsers, fileText, sourceFile, expectedPlatform);
        return new ImportResult(0, 0, 0, 0, null, 0, 0, null, 0, null, 0, kind, platform, 0, null, 0, null);
    }

    public ImportResult ImportBlocks(IEnumerable<string> blocks, string? sourceFile = null) => Run(blocks, sourceFile, recountOnly: false);

    /// <summary>
    /// Recount-mode import: stores no new hand and catalogs no new player. Hands
    /// already stored for their hero without a stats generation get their format
    /// and counters; opponents are counted only when the directory already lists them.
    /// </summary>
    public ImportResult RecountBlocks(IEnumerable<string> blocks) => Run(blocks, null, recountOnly: true);

    /// <summary>
    /// Recounts one hand-history file; a file no parser recognises yields an empty result.
    /// </summary>
    public ImportResult RecountFile(string fileText)
    {
        var p = _parsers.RecognizeText(fileText);
        // An unrecognised file opens no transaction and returns all-zero counts.
        return p is null ? new ImportResult(0, 0, 0, 0, null, 0, 0, null, 0, null, 0, UnclaimedFileKind.None, null, 0, null, 0, null) : RecountBlocks(p.SplitHands(fileText));
    }

    private ImportResult Run(IEnumerable<string> blocks, string? sourceFile, bool recountOnly)
    {
        using var gate = _db.Gate.EnterScope();
        var conn = _db.Connection;
        // Every command below is bound to this transaction. If anything throws before Commit,
        // disposing it rolls back the whole batch, including hands already inserted.
        using var tx = conn.BeginTransaction();
        using var upsertPlayer = Cmd(conn, tx, "INSERT OR IGNORE INTO players_local (id, platform_code, nickname_raw, nickname_norm) VALUES ($id,$plat,$raw,$norm)", "$id", "$plat", "$raw", "$norm");
        using var insertHand = Cmd(conn, tx, """
            INSERT OR IGNORE INTO hands (id, hero_player_id, table_name, played_at, game_type, bb_cents, hero_cards, hero_position, hero_net_cents, hero_folded_pre, hero_went_to_showdown, hero_hand_type, source_file, raw_compressed, format, stats_gen, hero_decided, currency)
            VALUES ($id,$hero,$table,$played,$game,$bb,$cards,$pos,$net,$foldpre,$wtsd,$htype,$src,$raw,$format,$gen,$decided,$cur)
            """, "$id", "$hero", "$table", "$played", "$game", "$bb", "$cards", "$pos", "$net", "$foldpre", "$wtsd", "$htype", "$src", "$raw", "$format", "$gen", "$decided", "$cur");
        // Source file and stats generation are the same for every hand in this run, so they are
        // bound once outside the loop.
        insertHand.Parameters["$src"].Value = (object?)sourceFile ?? DBNull.Value;
        insertHand.Parameters["$gen"].Value = 1;
        // ON CONFLICT adds to the stored num and den, so every flush is an increment. Flushing the
        // same accumulator twice would double-count.
        using var oppCounter = Cmd(conn, tx, """
            INSERT INTO opponent_format_counters (player_id, format, metric_code, num, den)
            VALUES ($pid,$fmt,$code,$num,$den)
            ON CONFLICT(player_id, format, metric_code) DO UPDATE SET num=num+excluded.num, den=den+excluded.den
            """, "$pid", "$fmt", "$code", "$num", "$den");
        using var heroCounter = Cmd(conn, tx, """
            INSERT INTO hero_format_counters (hero_player_id, format, bb_cents, metric_code, num, den)
            VALUES ($pid,$fmt,$bb,$code,$num,$den)
            ON CONFLICT(hero_player_id, format, bb_cents, metric_code) DO UPDATE SET num=num+excluded.num, den=den+excluded.den
            """, "$pid", "$fmt", "$bb", "$code", "$num", "$den");
        using var lookupHero = Cmd(conn, tx, "SELECT stats_gen, hero_player_id FROM hands WHERE id=$id", "$id");
        using var upgradeHand = Cmd(conn, tx, "UPDATE hands SET format=$format, stats_gen=$gen WHERE id=$id", "$id", "$format", "$gen");
        // The upgrade marks a row with generation 1, the same value a fresh insert writes. A row
        // already upgraded is not upgraded again.
        upgradeHand.Parameters["$gen"].Value = 1;

        // Players the directory already lists: a recount counts an opponent only
        // when they are listed here and never catalogs a new one.
        using var playerExists = Cmd(conn, tx, "SELECT 1 FROM players_local WHERE id=$id", "$id");

        // Hand cap: the headroom this import may still fill — computed once,
        // inside the transaction.
        int capRemaining = _handCap?.Invoke() is { } cap ? Math.Max(0, cap - CountHands(conn, tx)) : int.MaxValue;
        var newHands = 0; var dupes = 0; var brandSkipped = 0; var skippedHands = 0; var skippedByCap = 0; var unrecognized = 0;
        string? skippedPlatform = null;
        int unsupportedVariant = 0;
        string? unsupportedPlatform = null;
        int anonSkipped = 0;
        int userCollisions = 0, platformCollisions = 0;
        string? collisionNick = null;
        string? collisionPlatform = null;
        var batchFilter = _heroFilter.ForBatch();
        // Counters are summed in memory per key and written once after the loop. A player seen in
        // many hands costs one upsert per metric rather than one per hand.
        var oppFormatAcc = new Dictionary<(string Pid, string Fmt, string Code), (long Num, long Den)>();
        var heroFormatAcc = new Dictionary<(string HeroPid, string Fmt, int Bb, string Code), (long Num, long Den)>();
        foreach (var blk in blocks)
        {
            // Each block is recognised on its own, so blocks from different rooms can be mixed in
            // one call.
            var parser = _parsers.RecognizeText(blk);
            if (parser is null) { unrecognized++; continue; }
            // An excluded block is skipped cleanly instead of failing the parse.
            if (parser.IsExcludedBlock(blk))
            {
                // A block of an unsupported variant is reported apart from the other excluded blocks.
                if (parser.IsUnsupportedVariantBlock(blk))
                {
                    unsupportedVariant++;
                    unsupportedPlatform ??= parser.Code;
                }
                else
                {
                    brandSkipped++;
                }
                continue;
            }
            var hand = parser.BuildModel(blk);
            if (hand is null)
            {
                // An anonymous block is deliberately not stored; any other unparsable
                // block is counted as skipped.
                if (parser.IsAnonymousBlock(blk)) anonSkipped++;
                else { skippedHands++; skippedPlatform ??= parser.Code; }
                continue;
            }
            // A big blind with no whole-cents int value cannot be stored in bb_cents or used as a
            // counter key, so the hand is skipped.
            if (ContextKey.CentsOf(hand.Bb) is not int bbCents)
            {
                skippedHands++; skippedPlatform ??= parser.Code;
                continue; // the cents column has no home for this big blind
            }
            // A hand without a currency is skipped like an unparsable one; importCurrency is bound
            // only on the path that continues.
            if (hand.Currency is { } importCurrency) { } else { skippedHands++; skippedPlatform ??= parser.Code; continue; }
            var platform = hand.PlatformCode;
            // The stored id is the platform code, an underscore, then the site's hand id. This
            // keeps equal hand ids from different rooms apart.
            var gameId = $"{platform}_{hand.HandId}";
            var format = hand.Format?.Label;
            var heroPid = PlayerId.Of(platform, hand.Hero);

            lookupHero.Parameters["$id"].Value = gameId;
            // stale means the stored row has a NULL stats_gen. Only such rows get a format and
            // counters here, which keeps a repeated recount from counting the same hand twice.
            bool exists = false, stale = false;
            using (var reader = lookupHero.ExecuteReader())
            {
                // A stored row counts as this hand only when its hero matches. With another hero
                // the hand falls through to the insert, where INSERT OR IGNORE on the same id
                // changes nothing and the hand is then counted as a duplicate.
                if (reader.Read() && reader.GetString(1) == heroPid) { exists = true; stale = reader.IsDBNull(0); }
            }
            if (exists)
            {
                // Already stored for this hero: a row without a stats generation gets
                // its format and its counters; either way it counts as a duplicate.
                if (stale)
                {
                    upgradeHand.Parameters["$id"].Value = gameId;
                    upgradeHand.Parameters["$format"].Value = (object?)format ?? DBNull.Value;
                    upgradeHand.ExecuteNonQuery();
                    // Without a format, the row is still marked upgraded, but no counters and no
                    // opponent lookups happen.
                    if (format is not null)
                        RecordOpponentFormatCounters(hand, platform, heroPid, bbCents, format, recount: true,
                            ref oppFormatAcc, ref heroFormatAcc, upsertPlayer, playerExists);
                }
                dupes++;
                continue;
            }
            // In recount mode a hand not already stored for its hero is ignored entirely and shows
            // up in no count.
            if (recountOnly)
                continue; // a recount never stores a new hand
            // Only the OtherPlayer and NicknameUnknown verdicts reject a hand (another player's hand,
            // or a room whose nickname is not known yet). Own falls through to storing it.
            switch (batchFilter.Judge(platform, hand.Hero))
            {
                case HeroVerdict.OtherPlayer: userCollisions++; collisionNick ??= hand.Hero; continue;
                case HeroVerdict.NicknameUnknown: platformCollisions++; collisionPlatform ??= platform; continue;
            }
            // Over the cap a hand is dropped and counted, never stored.
            if (newHands >= capRemaining) { skippedByCap++; continue; }
            // The hero is catalogued before the insert, so the hand row never names an unlisted
            // player.
            RunPlayer(upsertPlayer, heroPid, platform, hand.Hero, PlayerId.Normalize(hand.Hero));
            // When no seat carries the hero's name, the cards and the position are stored as NULL.
            var heroSeat = hand.Seats.FirstOrDefault(s => s.Name == hand.Hero);
            var cardsDealt = heroSeat?.CardsDealt;
            // Cards are stored space-separated, and an empty deal is stored as NULL rather than an
            // empty string.
            string? cardsStr = cardsDealt is { Count: > 0 } ? string.Join(' ', cardsDealt) : null;
            var heroPosition = heroSeat is null ? null : PositionName.Of(heroSeat.Position);
            var resultCents = HeroResult.Cents(hand);
            int foldPre = hand.Actions.Preflop.Any(a => a.Player == hand.Hero && a.Action == ActionType.Fold) ? 1 : 0;
            int wtsd = HandDerivations.WentToShowdown(hand, hand.Hero) ? 1 : 0;
            string htype = HeroHandTypeClassifier.Classify(hand, resultCents).ToString();

            insertHand.Parameters["$id"].Value = gameId;
            insertHand.Parameters["$hero"].Value = heroPid;
            insertHand.Parameters["$table"].Value = hand.TableName;
            // The "s" pattern gives yyyy-MM-ddTHH:mm:ss with the invariant culture, so stored
            // dates sort as text.
            insertHand.Parameters["$played"].Value = hand.Date.ToString("s", CultureInfo.InvariantCulture);
            insertHand.Parameters["$game"].Value = (object?)hand.GameType?.ToString().ToLowerInvariant() ?? DBNull.Value;
            insertHand.Parameters["$bb"].Value = bbCents;
            insertHand.Parameters["$cards"].Value = (object?)cardsStr ?? DBNull.Value;
            insertHand.Parameters["$pos"].Value = (object?)heroPosition ?? DBNull.Value;
            insertHand.Parameters["$net"].Value = resultCents;
            insertHand.Parameters["$foldpre"].Value = foldPre;
            insertHand.Parameters["$wtsd"].Value = wtsd;
            insertHand.Parameters["$htype"].Value = htype;
            insertHand.Parameters["$decided"].Value = HeroDecisions.Any(hand) ? 1 : 0;
            insertHand.Parameters["$raw"].Value = RawHandCompression.Compress(blk);
            insertHand.Parameters["$format"].Value = (object?)format ?? DBNull.Value;
            insertHand.Parameters["$cur"].Value = CurrencyColumn.Write(importCurrency);
            // INSERT OR IGNORE reports zero rows when the id already exists, so the hand is
            // counted as a duplicate. No player or counter is fed for it, although the hero row
            // above was already upserted.
            if (insertHand.ExecuteNonQuery() == 0) { dupes++; continue; }
            newHands++;

            // Every imported hand catalogs its opponents; counters are fed when the hand has a format.
            RecordOpponentFormatCounters(hand, platform, heroPid, bbCents, format, recount: false,
                ref oppFormatAcc, ref heroFormatAcc, upsertPlayer, playerExists);
        }

        // Flush aggregated counters in one batch
        foreach (var kv in oppFormatAcc)
        {
            oppCounter.Parameters["$pid"].Value = kv.Key.Pid;
            oppCounter.Parameters["$fmt"].Value = kv.Key.Fmt;
            oppCounter.Parameters["$code"].Value = kv.Key.Code;
            oppCounter.Parameters["$num"].Value = kv.Value.Num;
            oppCounter.Parameters["$den"].Value = kv.Value.Den;
            oppCounter.ExecuteNonQuery();
        }
        foreach (var kv in heroFormatAcc)
        {
            heroCounter.Parameters["$pid"].Value = kv.Key.HeroPid;
            heroCounter.Parameters["$fmt"].Value = kv.Key.Fmt;
            heroCounter.Parameters["$bb"].Value = kv.Key.Bb;
            heroCounter.Parameters["$code"].Value = kv.Key.Code;
            heroCounter.Parameters["$num"].Value = kv.Value.Num;
            heroCounter.Parameters["$den"].Value = kv.Value.Den;
            heroCounter.ExecuteNonQuery();
        }

        // Commit comes only after both counter flushes, so stored hands and their counters become
        // visible together.
        tx.Commit();
        return new ImportResult(newHands, dupes, brandSkipped, skippedHands, null, skippedByCap, unrecognized, skippedPlatform, unsupportedVariant, unsupportedPlatform, anonSkipped, UnclaimedFileKind.None, null, userCollisions, collisionNick, platformCollisions, collisionPlatform);
    }

    private static void RunPlayer(SqliteCommand cmd, string id, string plat, string raw, string norm)
    {
        cmd.Parameters["$id"].Value = id; cmd.Parameters["$plat"].Value = plat;
        cmd.Parameters["$raw"].Value = raw; cmd.Parameters["$norm"].Value = norm;
        cmd.ExecuteNonQuery();
    }

    private static void Accumulate<TKey>(Dictionary<TKey, (long, long)> acc, TKey key, MetricCounter mc) where TKey : notnull
    {
        var (num, den) = acc.GetValueOrDefault(key);
        // A missing key starts at (0, 0). Adding num 1 and opp 1 to an existing (3, 5) gives (4,
        // 6).
        acc[key] = (num + mc.Num, den + mc.Opp);
    }

    // The hands already stored, counted inside the import's transaction; the cap
    // headroom is measured against this population.
    private static int CountHands(SqliteConnection conn, SqliteTransaction tx)
    {
        using var count = Cmd(conn, tx, "SELECT COUNT(*) FROM hands");
        // COUNT(*) comes back as a long. The checked cast throws OverflowException rather than
        // wrapping once the count exceeds int.MaxValue.
        return checked((int)(long)count.ExecuteScalar()!);
    }

    private static SqliteCommand Cmd(SqliteConnection conn, SqliteTransaction tx, string sql, params string[] paramNames)
    {
        var c = conn.CreateCommand();
        c.Transaction = tx;
        c.CommandText = sql;
        foreach (var name in paramNames)
            c.Parameters.Add(new SqliteParameter(name, DBNull.Value));
        return c;
    }

    /// <summary>OPPONENT + HERO format counters. Every non-hero player gets opponent counters — cataloged on import,
    /// counted only when already listed on recount; the hero gets hero counters per big blind. Without a format no counter is fed.
    /// Counters are aggregated per (player, format[, bb]) and flushed by the caller in one batch.</summary>
    private void RecordOpponentFormatCounters(HandModel hand, string platform, string heroPid, int bbCents, string? format,
        bool recount, ref Dictionary<(string, string, string), (long, long)> oppFormatAcc, ref Dictionary<(string, string, int, string), (long, long)> heroFormatAcc,
        SqliteCommand upsertPlayer, SqliteCommand playerExists)
    {
        foreach (var seat in hand.Seats)
        {
            // The hero is matched by seat name and never gets opponent counters or a new catalogue
            // entry here.
            if (seat.Name == hand.Hero)
            {
                // Hero's own metrics → hero_format_counters
                if (format is null) continue;
                foreach (var (code, mc) in _metrics.CalcAll(hand, seat.Name))
                {
                    // Metrics with no opportunity are dropped, so no counter row is created with a
                    // zero denominator.
                    if (mc.Opp <= 0) continue;
                    Accumulate(heroFormatAcc, (heroPid, format, bbCents, code), mc);
                }
                continue;
            }
            var pid = PlayerId.Of(platform, seat.Name);
            if (recount)
            {
                // Re-attribute only: unknown players are never cataloged.
                playerExists.Parameters["$id"].Value = pid;
                // ExecuteScalar yields null when no row matches, which means the player is unknown
                // and is skipped.
                if (playerExists.ExecuteScalar() is null) continue;
            }
            else
            {
                RunPlayer(upsertPlayer, pid, platform, seat.Name, PlayerId.Normalize(seat.Name));
            }
            if (format is null) continue;
            foreach (var (code, mc) in _metrics.CalcAll(hand, seat.Name))
            {
                // Same rule as for the hero: only metrics with a positive opportunity count are
                // accumulated.
                if (mc.Opp <= 0) continue;
                Accumulate(oppFormatAcc, (pid, format, code), mc);
            }
        }
    }
}
