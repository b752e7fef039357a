using System.IO;
using MelraNo.Core.Ai;
using MelraNo.Core.Hands;
using MelraNo.Core.Metrics;
using MelraNo.Core.Parsing;
using MelraNo.Core.Players;

namespace MelraNo.Data;

/// <summary>
/// Builds the local analysis input: the raw hand plus a v2 enrichment. The raw text comes from
/// the per-platform imported raw table (file-free, hot path; a hand imported before raw storage
/// is backfilled lazily from its source file). The engine stays free of console formatting.
/// </summary>
public sealed class AnalysisInputService
{
    /// <summary>
    /// A shared empty map for format-less hands, so every such call avoids a fresh allocation.
    /// </summary>
    private static readonly IReadOnlyDictionary<string, MetricCounter> NoCounters
        = new Dictionary<string, MetricCounter>();

    /// <summary>
    /// Hand reconstructed from a stored raw block, plus that block and its adapter code. Found by
    /// <c>LocateFromFile</c> for the storage-gap backfill, or by <c>Locate</c> after decompressing
    /// the stored payload on the hot path.
    /// </summary>
    private sealed record LocatedHand(HandModel Model, string RawBlock, string Platform);

    private readonly RawHandRepository _rawRepo;
    private readonly StatsRepository _stats;
    private readonly HandParserRegistry _parsers;
    private readonly Func<string, IReadOnlyList<string>> _foldersFor;
    private readonly Func<string, bool> _fileExists;
    private readonly Func<string, string> _readFile;
    private readonly Func<string, string, IReadOnlyList<string>>? _enumerateHhFiles;

    /// <param name="foldersFor">Raw-storage folders an adapter's files may live in (newest first).</param>
    /// <param name="readFile">File read used by the lazy raw backfill and the configured-folder search.</param>
    public AnalysisInputService(RawHandRepository rawRepo, StatsRepository stats, HandParserRegistry parsers,
        Func<string, IReadOnlyList<string>> foldersFor, Func<string, bool> fileExists,
        Func<string, string> readFile, Func<string, string, IReadOnlyList<string>>? enumerateHhFiles = null)
    {
        _rawRepo = rawRepo; _stats = stats; _parsers = parsers;
        _foldersFor = foldersFor; _fileExists = fileExists; _readFile = readFile;
        _enumerateHhFiles = enumerateHhFiles;
    }

    /// <summary>Builds the analysis input for a stored local game/hand number.</summary>
    public AnalysisInput Build(string id, AnalysisDepth depth)
    {
        HandRawSource? src = _rawRepo.ReadSource(id);
        if (src is null) return AnalysisInput.NotFound;

        LocatedHand? located = Locate(src, id);
        return located is null
            ? AnalysisInput.Unavailable
            : BuildFromModel(located.Model, located.RawBlock, located.Platform, depth);
    }

    /// <summary>The parsed hand for a local game/hand number, with no analysis — for commands that
    /// need only the model (tracker, odds). Null when the hand is unknown or its raw is unavailable.</summary>
    public HandModel? ResolveHandModel(string id)
    {
        string? stored = _rawRepo.ResolveId(id);
        if (stored is null) return null;
        HandRawSource? src = _rawRepo.ReadSource(stored);
        return src is null ? null : Locate(src, stored)?.Model;
    }

    /// <summary>
    /// Parses a stored hand — decompressed from the compressed raw store (no file read) or, for an
    /// older hand whose raw was never stored, reconstructed from its source file — with the adapter
    /// for the hero's platform.
    /// </summary>
    private LocatedHand? Locate(HandRawSource src, string id)
    {
        // The hero's player id has the form "platform|..."; an id without '|' is treated as a bare
        // platform code.
        int sep = src.HeroPlayerId.IndexOf('|');
        string platform = sep < 0 ? src.HeroPlayerId : src.HeroPlayerId.Substring(0, sep);
        IHandHistoryParser? parser = _parsers.Get(platform);
        if (parser is null) return null;

        string prefix = platform + "_";
        // Stored ids may carry a "platform_" prefix, but the source file names the bare game
        // number, so the prefix is stripped before searching it.
        string gameNo = id.StartsWith(prefix, StringComparison.Ordinal) ? id.Substring(prefix.Length) : id;

        byte[]? compressed = src.RawCompressed;
        if (compressed is not null)
        {
            // Hot path: the raw text is already stored — no file open.
            string raw = RawHandCompression.Decompress(compressed);
            // A stored raw block that no longer parses yields null, which Build reports as
            // RawUnavailable rather than falling back to the file.
            HandModel? fromRaw = parser.BuildModel(raw);
            return fromRaw is null ? null : new LocatedHand(fromRaw, raw, platform);
        }

        (HandModel Model, string RawBlock)? located = LocateFromFile(parser, platform, src.SourceFile, gameNo);
        if (located is null) return null;

        // The block is compressed and stored under the full id, so the next read takes the
        // decompression path above and never opens the file again.
        _rawRepo.BackfillRaw(id, RawHandCompression.Compress(located.Value.RawBlock)); // one-time; cached for every later read
        return new LocatedHand(located.Value.Model, located.Value.RawBlock, platform);
    }

    /// <summary>Builds the analysis input from pasted raw text, with an adapter-supplied model.</summary>
    public AnalysisInput BuildFromRawHand(string rawText, AnalysisDepth depth)
    {
        HandDetection detection = HandDetector.Detect(_parsers, rawText);
        switch (detection.Status)
        {
            case HandDetectionStatus.Invalid:
                return AnalysisInput.Invalid;
            case HandDetectionStatus.Multiple:
                return AnalysisInput.Multiple(detection.Count);
            default:
            {
                // Any status other than Invalid or Multiple is taken to carry a single detected
                // hand, so Model, Block and Parser are assumed non-null.
                HandModel model = detection.Model!;
                return BuildFromModel(model, detection.Block!, detection.Parser!.Code, depth);
            }
        }
    }

    /// <summary>
    /// Shared tail of <see cref="Build"/> and <see cref="BuildFromRawHand"/>: validate the hero's
    /// hole cards and decision, load the per-game hero and per-player opponent counters, and build
    /// the enrichment. The streets, effective stack and per-street action trace all live on the
    /// <see cref="HandModel"/> the adapter produced, so this no longer second-guesses it from text.
    /// </summary>
    private AnalysisInput BuildFromModel(
        HandModel model, string rawBlock, string platform, AnalysisDepth depth)
    {
        // The hero must be seated with exactly two valid hole cards; a missing seat, hidden cards
        // or a malformed card all give Invalid.
        IReadOnlyList<string>? hole = model.Seats.FirstOrDefault(s => s.Name == model.Hero)?.CardsDealt;
        if (hole is null || hole.Count != 2
            || !HandEvaluator.IsValidCard(hole[0]) || !HandEvaluator.IsValidCard(hole[1]))
            return AnalysisInput.Invalid;

        // This check comes after card validation, so a hand with bad cards reports Invalid even
        // when the hero never acted.
        if (!HeroDecisions.Any(model)) return AnalysisInput.NoDecision;

        // The hand's own format drives both the hero's counter set and each opponent's,
        // so the two sides are rendered with identical keys. A format-less model (a synthesized
        // hand that never names one) only reaches the analyzer with empty maps — nothing to render.
        HandFormat? format = model.Format;
        IReadOnlyDictionary<string, MetricCounter> heroCounters =
            format is null ? NoCounters : _stats.HeroIn(format).Counters;

        IReadOnlyDictionary<string, IReadOnlyDictionary<string, MetricCounter>> villainCounters =
            format is null
                ? new Dictionary<string, IReadOnlyDictionary<string, MetricCounter>>(StringComparer.Ordinal)
                : VillainCounters(model, platform, format);

        AnalysisEnrichment enrichment = AnalysisEnrichmentBuilder.Build(
            model, heroCounters, villainCounters, depth);

        return AnalysisInput.Ok(enrichment, rawBlock, heroCounters, villainCounters, format, model);
    }

    /// <summary>
    /// Builds the analysis input from a game/hand number. A hand already on this computer is taken
    /// pre-resolved by its id (a game number is resolved across all platforms); anything else is
    /// searched for by its trimmed game number in the configured hand-history folders.
    /// </summary>
    public AnalysisInput BuildFromUserInput(string input, AnalysisDepth depth)
    {
        // Lookup uses the untrimmed input, while the folder search below uses the trimmed one.
        string? stored = _rawRepo.ResolveId(input); // id of an already-local hand, any platform
        if (stored is not null) return Build(stored, depth);

        // A null here means either no match or folder search is unavailable; both become
        // HandNotFound.
        return LocateInConfiguredFolders(input.Trim(), depth) ?? AnalysisInput.NotFound;
    }

    /// <summary>
    /// An hh file under one of the adapter's configured folders is still the source of truth: find a
    /// hand by its game number without importing first. Null when nothing matches.
    /// </summary>
    private AnalysisInput? LocateInConfiguredFolders(string gameNo, AnalysisDepth depth)
    {
        // Folder search is off when no enumerator was supplied, and an empty game number would
        // match every file.
        if (_enumerateHhFiles is null || gameNo.Length == 0) return null;

        foreach (IHandHistoryParser parser in _parsers.Enabled)
            foreach (string file in _foldersFor(parser.Code).SelectMany(f => _enumerateHhFiles(parser.Code, f)))
            {
                string content;
                // Files that cannot be read are skipped, so one locked or denied file does not
                // stop the search of the rest.
                try { content = _readFile(file); }
                catch (IOException) { continue; }
                catch (UnauthorizedAccessException) { continue; }
                // A substring hit can be a false positive, such as one game number inside a longer
                // one, so HandLocator still decides.
                if (!content.Contains(gameNo, StringComparison.Ordinal)) continue; // cheap reject before the parse

                // The first matching hand wins; parsers are tried in Enabled order and folders in
                // foldersFor order.
                if (MelraNo.Core.Parsing.HandLocator.Locate(parser, content, gameNo) is var located && located is not null)
                    return BuildFromModel(located.Value.Model, located.Value.RawBlock, parser.Code, depth);
            }

        return null;
    }

    /// <summary>
    /// Self-heal for the (deliberately rare) gap: an old DB whose hand predates raw storage. Walk the
    /// stored source file across the accessible folders to reconstruct the hand; the caller caches
    /// the raw block so this happens at most once per pre-feature hand.
    /// </summary>
    private (HandModel Model, string RawBlock)? LocateFromFile(IHandHistoryParser parser, string platform, string? sourceFile, string gameNo)
    {
        if (string.IsNullOrEmpty(sourceFile)) return null;
        // Folders are tried newest first, and only the first folder that holds the file is
        // searched. A miss there returns null without trying older folders.
        foreach (string folder in _foldersFor(platform))
        {
            string sourcePath = Path.Combine(folder, sourceFile);
            if (!_fileExists(sourcePath)) continue;
            // A read failure here is not caught, unlike the configured-folder search.
            return HandLocator.Locate(parser, _readFile(sourcePath), gameNo);
        }
        return null;
    }

    /// <summary>
    /// Per-player counters for every distinct non-hero player in the model's seats that has stored
    /// counters, in the hero's <paramref name="format"/> so the villain readout uses the model's own format.
    /// </summary>
    private IReadOnlyDictionary<string, IReadOnlyDictionary<string, MetricCounter>> VillainCounters(
        HandModel model, string platform, HandFormat format)
    {
        var map = new Dictionary<string, IReadOnlyDictionary<string, MetricCounter>>(StringComparer.Ordinal);
        foreach (Seat seat in model.Seats)
        {
            // Duplicate seat names are looked up only once, and the hero is never counted as a
            // villain.
            if (seat.Name == model.Hero || map.ContainsKey(seat.Name)) continue;
            FormatCounters? counters = _stats.OpponentIn(platform, seat.Name, format);
            // Players with no stored counters in this format are left out rather than mapped to an
            // empty set.
            if (counters is not null) map[seat.Name] = counters.Counters;
        }
        return map;
    }
}
