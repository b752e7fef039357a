using MelraNo.Core.Diagnostics;
using MelraNo.Core.Parsing;
using MelraNo.Core.Players;

namespace MelraNo.Data;

/// <summary>
/// Decides which of a folder's players is the user, per platform.  The
/// nickname comes from the cloud when it knows one, otherwise from a
/// census of the folder's hand history files (<see cref="HeroCensus"/>),
/// and the user is asked when the census cannot decide.  The choice is
/// written to the configuration, and the hand histories held while it
/// was missing are imported once it is fixed.
///
/// <see cref="Questions"/> holds the platforms awaiting an answer; the UI
/// answers them through <see cref="Choose"/> or <see cref="Reject"/>.
/// </summary>
public sealed class AccountNicknameService
{
    /// <summary>
    /// How long a platform waits before it is asked about again, so a
    /// cloud that is down is not queried on every notification.
    /// </summary>
    public static readonly TimeSpan RetryPause = TimeSpan.FromMinutes(1);

    private readonly AppConfig _config;
    private readonly HandParserRegistry _registry;

    /// <summary>
    /// How the cloud is reached, answering <c>null</c> when the server did
    /// not answer.
    /// </summary>
    private readonly Func<CancellationToken, Task<IReadOnlyDictionary<string, string>?>> _readCloud;

    /// <summary>The files of a platform's HH folders, read through <see cref="_readFile"/>.</summary>
    private readonly Func<string, IReadOnlyList<string>> _folderFiles;

    /// <summary>How a hand history file is read, <c>null</c> when it cannot be.</summary>
    private readonly Func<string, string?> _readFile;

    /// <summary>Imports a chosen set of hand histories, called once a nickname is fixed.</summary>
    private readonly Func<IReadOnlyList<string>, ImportRunReport> _importPaths;
    private readonly IActivityLog _log;

    /// <summary>
    /// The open questions by platform.  Empty when no nickname has to be
    /// chosen.  Not kept across restarts.
    /// </summary>
    private readonly Dictionary<string, NicknameQuestion> _questions;

    /// <summary>
    /// The hand history files held per platform while its nickname is
    /// missing, imported once the nickname is fixed.  Not kept across
    /// restarts.
    /// </summary>
    private readonly Dictionary<string, HashSet<string>> _held;

    /// <summary>
    /// When each platform was last tried, so a platform is tried again
    /// only after <see cref="RetryPause"/>.  Cleared by <see cref="Reset"/>
    /// and when folders change while questions are open.
    /// </summary>
    private readonly Dictionary<string, DateTime> _lastAttempt;

    /// <summary>
    /// The platforms whose folders have been censused with at least one
    /// sighting since the last <see cref="Reset"/> or folder change.
    /// </summary>
    private readonly HashSet<string> _played;

    /// <summary><c>true</c> while a refresh runs.</summary>
    private bool _refreshing;

    /// <summary>
    /// <c>true</c> when another refresh was requested while one ran, so
    /// the running one goes round again.
    /// </summary>
    private bool _again;

    /// <summary>
    /// How many <see cref="Reset"/> there have been, so a refresh still
    /// running across a reset records nothing over the cleared state.
    /// </summary>
    private int _generation;

    /// <summary>
    /// Raised when questions, held files or nicknames change, so the open
    /// page can redraw.
    /// </summary>
    public event Action? Changed;

    /// <param name="readCloud">
    /// How the shared cloud is reached, answering <c>null</c> when the
    /// server did not answer.
    /// </param>
    /// <param name="folderFiles">
    /// The hand history files of a platform's HH folders, to be read
    /// through <paramref name="readFile"/>.
    /// </param>
    /// <param name="readFile">
    /// How a hand history file is read, answering <c>null</c> when it
    /// cannot: the census goes on with what could be read.
    /// </param>
    /// <param name="importPaths">
    /// Imports a chosen set of hand histories by their full paths, called
    /// once a nickname is fixed.
    /// </param>
    public AccountNicknameService(AppConfig config, HandParserRegistry registry,
        Func<CancellationToken, Task<IReadOnlyDictionary<string, string>?>> readCloud,
        Func<string, IReadOnlyList<string>> folderFiles, Func<string, string?> readFile,
        Func<IReadOnlyList<string>, ImportRunReport> importPaths, IActivityLog log)
    {
        _config = config;
        _registry = registry;
        _readCloud = readCloud;
        _folderFiles = folderFiles;
        _readFile = readFile;
        _importPaths = importPaths;
        _log = log;
        _questions = new Dictionary<string, NicknameQuestion>
            (StringComparer.Ordinal);
        _held = new Dictionary<string, HashSet<string>>(StringComparer.Ordinal);
        _lastAttempt = new Dictionary<string, DateTime>(StringComparer.Ordinal);
        _played = new HashSet<string>(StringComparer.Ordinal);
    }

    /// <summary>
    /// The platforms awaiting an answer, ordered by platform code, empty
    /// when no nickname has to be chosen.
    /// </summary>
    public IReadOnlyList<NicknameQuestion> Questions => _questions.Values
        .OrderBy(q => q.PlatformCode, StringComparer.Ordinal).ToList();

    /// <summary>
    /// The nickname known for a platform, <c>null</c> when there is none.
    /// Backed by the configuration directly.
    /// </summary>
    public string? NicknameOf(string platformCode)
        => _config.GetAccountNickname(platformCode);

    /// <summary>
    /// One row for every room that can be worked on: those with a known
    /// nickname, those censused in this session and those with files held
    /// waiting.  The nickname is <c>null</c> for a row without one.
    /// </summary>
    public IReadOnlyList<(string Platform, string? Nickname)> Rooms()
    {
        var nicknames = _config.GetAccountNicknames();
        // Rows are merged with an ordinal comparison but sorted ignoring case, so codes that
        // differ only in casing give separate rows.
        return nicknames.Keys
            .Concat(_played)
            .Concat(_held.Keys)
            .Distinct(StringComparer.Ordinal)
            .OrderBy(p => p, StringComparer.OrdinalIgnoreCase)
            .Select(p => (p, nicknames.GetValueOrDefault(p)))
            .ToList();
    }

    /// <summary>
    /// The platforms whose hand history files wait for a nickname without
    /// an open question; empty while a refresh runs.
    /// </summary>
    public IReadOnlyList<string> SilentlyAwaiting =>
        _refreshing ? [] : _held.Keys
            .Where(p => _config.GetAccountNickname(p) == null
                && !_questions.ContainsKey(p))
            .OrderBy(p => p, StringComparer.Ordinal).ToList();

    /// <summary>
    /// Forgets every question, held file and attempt, so every decision is
    /// obtained again.
    /// </summary>
    public void Reset()
    {
        _generation++;
        _questions.Clear();
        _held.Clear();
        _lastAttempt.Clear();
        _played.Clear();
        // This drops a pending round-again request. A refresh still running notices the new
        // generation itself and sets _again again.
        _again = false;
        Changed?.Invoke();
    }

    /// <summary>
    /// Decides the platforms still without a nickname: asks the server,
    /// and where it has none censuses the files of their HH folders.
    /// Asks or holds as needed.
    /// </summary>
    /// <remarks>
    /// A failure is contained and logged.  A cancellation stops quietly.
    /// </remarks>
    public async Task RefreshAsync(CancellationToken ct = default)
    {
        try
        {
            await RefreshCoreAsync(ct);
        }
        catch (OperationCanceledException)
        {
        }
        catch (Exception ex)
        {
            _log.Error("Nickname: risoluzione non riuscita: " + ex.Message);
        }
    }

    /// <summary>
    /// Drops the open questions and the censused platforms, since the HH
    /// folders changed, redraws when something was dropped, then refreshes.
    /// </summary>
    public async Task FoldersChangedAsync(CancellationToken ct = default)
    {
        // The dropped questions lose their attempt times only when questions were open. That lets
        // NoteAwaiting start a refresh for those platforms at once instead of waiting out
        // RetryPause.
        if (_questions.Count > 0 || _played.Count > 0)
        {
            if (_questions.Count > 0)
                _lastAttempt.Clear();
            _questions.Clear();
            _played.Clear();
            Changed?.Invoke();
        }
        // The refresh runs even when nothing was dropped, since new folders may bring new
        // platforms.
        await RefreshAsync(ct);
    }

    /// <summary>
    /// Decides the platforms still without a nickname: the server first,
    /// else the census of the HH folders' files, taking into account the
    /// nicknames the user rejected.  Nothing is decided while the server
    /// does not answer.
    /// </summary>
    private async Task RefreshCoreAsync(CancellationToken ct)
    {
        if (_refreshing)
        {
            // already running: have it go round once more when done
            _again = true;
            return;
        }

        _refreshing = true;
        try
        {
            do
            {
                _again = false;
                // The generation is taken before any await, so a Reset that runs while the cloud
                // is read or a folder is censused can be detected afterwards by comparing it with
                // _generation.
                var generation = _generation;
                var pending = PlatformsToResolve();
                // In a do-while, continue jumps to the while test rather than to the top, so this
                // ends the refresh unless another request set _again meanwhile.
                if (pending.Count == 0)
                    continue;

                var cloud = await _readCloud(ct);
                // A Reset cleared the state during the cloud read, so nothing from this pass is
                // recorded. Setting _again makes the loop start over with the new generation and a
                // freshly computed pending list.
                if (generation != _generation)
                {
                    // a reset happened meanwhile; anything recorded now
                    // would undo it
                    _again = true;
                    continue;
                }
                if (cloud == null)
                {
                    _log.Warn("Nickname: il server non ha risposto, "
                        + $"{pending.Count} sale senza nickname restano in attesa");
                    // When the server is silent, no attempt time is stamped and no platform is
                    // decided. The platforms stay pending for the next refresh.
                    continue;
                }

                foreach (var platform in pending)
                {
                    // The attempt is stamped before the check below. Pending was computed before
                    // the awaits, and a nickname may have been fixed since, for example through
                    // Choose while a census ran.
                    _lastAttempt[platform] = DateTime.UtcNow;
                    if (_config.GetAccountNickname(platform) != null)
                        continue;

                    // When the cloud has an entry for the platform, the folder is not read and an
                    // empty census is passed on.
                    var census = cloud.ContainsKey(platform)
                        ? []
                        : await CensusOfFolderAsync(platform, ct);
                    if (generation != _generation)
                    {
                        _again = true;
                        // This leaves the foreach. Because _again is set, the do-while goes round
                        // again under the new generation.
                        break;
                    }

                    var played = NotePlayed(platform, census);
                    var decision = NicknameResolution.ForFolder(
                        platform, null, cloud, census,
                        _config.GetRejectedNicknames(platform));
                    Apply(platform, decision);

                    // without an applied decision the newly censused
                    // platform is the only change to show
                    if (played && decision is NicknameDecision.Wait)
                        Changed?.Invoke();
                }
            }
            while (_again);
        }
        finally
        {
            // _refreshing is cleared before Changed fires, so a redraw sees SilentlyAwaiting with
            // its real content instead of the empty list it returns during a refresh.
            _refreshing = false;

            // held platforms may now be shown as silently awaiting
            if (_held.Count > 0)
                Changed?.Invoke();
        }
    }

    /// <summary>
    /// Holds a file until its platform's nickname exists, redrawing when
    /// the platform is new among the held ones.  Unless a question is
    /// already open or the platform was tried less than
    /// <see cref="RetryPause"/> ago, starts a refresh.
    /// </summary>
    /// <param name="path">The full path of the file to import later.</param>
    /// <param name="platformCode">The platform of the site.</param>
    public void NoteAwaiting(string path, string platformCode)
    {
        // Paths are compared ignoring case, so the same file noted twice with different casing is
        // held once. Platform codes stay case-sensitive.
        var newPlatform = !_held.TryGetValue(platformCode, out var paths);
        if (newPlatform)
            _held[platformCode] = paths
                = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        paths!.Add(path);
        if (newPlatform)
            Changed?.Invoke();

        // While a question is open, the file is only held. Answering it imports the file through
        // Fix.
        if (_questions.ContainsKey(platformCode))
            return;

        // Example: a file noted at 0 s starts a refresh, one at 30 s is only held, and one at 65 s
        // starts another refresh.
        if (_lastAttempt.TryGetValue(platformCode, out var last)
            && DateTime.UtcNow - last < RetryPause)
            return;

        // The time is stamped before the refresh starts, so notifications arriving while it runs
        // are only held.
        _lastAttempt[platformCode] = DateTime.UtcNow;
        // The task is discarded. RefreshAsync catches every exception, so the discarded task
        // cannot fault unobserved.
        _ = RefreshAsync();
    }

    /// <summary>
    /// Resolves a folder's nickname for a non-interactive caller: from the
    /// server, then from the census of the folder's own files, asking the
    /// user only when neither decides.
    /// </summary>
    public async Task<NicknameDecision> EnsureForFolderAsync(string platformCode,
        CancellationToken ct = default)
    {
        return (await DecideForFolderAsync(platformCode, ct)).Decision;
    }

    /// <summary>
    /// Asks a folder's nickname for the page's button.  Decides at once
    /// when it can, censuses the files otherwise, and says in the activity
    /// log why nothing was asked when there was nothing to choose from.
    /// </summary>
    public async Task<NicknameAskOutcome> AskAsync(string platformCode,
        CancellationToken ct = default)
    {
        try
        {
            // An open question is reported as asked without reaching the cloud again.
            if (_questions.ContainsKey(platformCode))
                return NicknameAskOutcome.Asked;

            var (decision, cloudReached) = await DecideForFolderAsync(platformCode, ct);
            switch (decision)
            {
                case NicknameDecision.Keep or NicknameDecision.Adopt:
                    return NicknameAskOutcome.Set;

                case NicknameDecision.Confirm or NicknameDecision.Ask:
                    return NicknameAskOutcome.Asked;

                default:
                    // This covers Wait and any other decision. The log and the outcome tell a
                    // silent server apart from folders with no readable hands.
                    if (!cloudReached)
                        _log.Warn("Nickname: su " + platformCode
                            + " l'utente chiede di indicarlo, "
                            + "ma il server non ha risposto");
                    else
                        _log.Info("Nickname: su " + platformCode
                            + " l'utente chiede di indicarlo, "
                            + "ma nelle cartelle non ci sono mani leggibili");
                    return cloudReached
                        ? NicknameAskOutcome.NoHands
                        : NicknameAskOutcome.CloudSilent;
            }
        }
        catch (OperationCanceledException)
        {
            // A cancelled request is reported the same way as a silent server.
            return NicknameAskOutcome.CloudSilent;
        }
        catch (Exception ex)
        {
            _log.Error("Nickname: richiesta su " + platformCode + " non riuscita: "
                + ex.Message);
            return NicknameAskOutcome.CloudSilent;
        }
    }

    /// <summary>
    /// Decides a folder's nickname from the server and, failing that, its
    /// census, together with whether the cloud answered at all.
    /// </summary>
    private async Task<(NicknameDecision Decision, bool CloudReached)>
        DecideForFolderAsync(string platformCode, CancellationToken ct)
    {
        // A known nickname returns Keep without querying the cloud, and CloudReached is reported
        // as true.
        if (_config.GetAccountNickname(platformCode) != null)
            return (new NicknameDecision.Keep(), true);

        var cloud = await _readCloud(ct);
        // Without a cloud answer the folder is not censused. The cast gives the collection
        // expression a type for the conditional.
        var census = cloud == null || cloud.ContainsKey(platformCode)
            ? (IReadOnlyList<HeroSighting>)[]
            : await CensusOfFolderAsync(platformCode, ct);
        var played = NotePlayed(platformCode, census);
        // The nickname is read again here because it may have been fixed during the awaits.
        var decision = NicknameResolution.ForFolder(
            platformCode, _config.GetAccountNickname(platformCode), cloud, census, null);
        Apply(platformCode, decision);
        if (played && decision is NicknameDecision.Wait)
            Changed?.Invoke();

        return (decision, cloud != null);
    }

    /// <summary>
    /// Records that the census found the platform's players, and reports
    /// whether that is new, so the caller redraws only then.
    /// </summary>
    private bool NotePlayed(string platform,
        IReadOnlyList<HeroSighting> census)
        => census.Any(s =>
            string.Equals(s.PlatformCode, platform, StringComparison.Ordinal))
            && _played.Add(platform);

    /// <summary>
    /// The questions for a chosen set of hand history texts, before they
    /// are imported: the platforms among them without a nickname, adopted
    /// from the server or the census where possible, the others returned
    /// as questions for the user to answer.
    /// </summary>
    public async Task<IReadOnlyList<NicknameQuestion>>
        QuestionsForChosenFilesAsync(IReadOnlyList<string> fileTexts,
            CancellationToken ct = default)
    {
        // The token only prevents Task.Run from starting. Once the count has begun, it runs to the
        // end.
        var census = await Task.Run(
            () => HeroCensus.Count(_registry, fileTexts), ct);
        // Only platforms still without a nickname are kept. When none remain, the cloud is not
        // queried at all.
        var platforms = census.Select(s => s.PlatformCode)
            .Distinct(StringComparer.Ordinal)
            .Where(p => _config.GetAccountNickname(p) == null)
            .ToList();
        if (platforms.Count == 0)
            return [];

        var cloud = await _readCloud(ct);
        var questions = new List<NicknameQuestion>();
        foreach (var platform in platforms)
        {
            // Decisions other than Adopt and Ask produce neither a nickname nor a question for
            // these files.
            switch (NicknameResolution.ForChosenFiles(
                platform, _config.GetAccountNickname(platform), cloud, census))
            {
                case NicknameDecision.Adopt adopt:
                    // Fixing here also imports any files already held for the platform.
                    Fix(platform, adopt.Nickname, fromCloud: true);
                    continue;

                case NicknameDecision.Ask asked:
                    // These questions go only to the caller. They are not stored in _questions, so
                    // Choose is the only way their answer is recorded.
                    questions.Add(new NicknameQuestion(
                        platform, asked.Candidates, DefiniteHero: false));
                    continue;
            }
        }

        return questions;
    }

    /// <summary>Records the nickname chosen for a platform by the user.</summary>
    public void Choose(string platformCode, string nickname)
        => Fix(platformCode, nickname, fromCloud: false);

    /// <summary>
    /// Records that none of the candidates asked about at a platform is
    /// the user, so they are not offered again, and closes the question.
    /// </summary>
    public void Reject(string platformCode)
    {
        // Without an open question there is nothing to reject and nothing changes.
        if (!_questions.Remove(platformCode, out var question))
            return;

        // Rejected names are stored in the configuration, so they outlast a restart, while the
        // question does not.
        _config.RejectNicknames(platformCode,
            question.Candidates.Select(c => c.Nickname));
        _log.Info("Nickname: su " + platformCode + " l'utente dice che "
            + question.Candidates.Count
            + " giocatori della cartella non sono lui");
        Changed?.Invoke();
    }

    /// <summary>
    /// The platforms of the HH folders and of the held files that have
    /// neither a nickname nor an open question.
    /// </summary>
    private List<string> PlatformsToResolve()
        => [.. _config.GetHhFolders().Select(f => f.PlatformCode)
            .Concat(_held.Keys)
            .Distinct(StringComparer.Ordinal)
            .Where(p => _config.GetAccountNickname(p) == null
                && !_questions.ContainsKey(p))];

    /// <summary>
    /// Records a decision for a platform: fixes an adopted nickname, or
    /// opens a question when an answer is needed.
    /// </summary>
    private void Apply(string platform, NicknameDecision decision)
    {
        switch (decision)
        {
            case NicknameDecision.Adopt adopt:
                Fix(platform, adopt.Nickname, fromCloud: true);
                return;

            case NicknameDecision.Confirm confirm:
                _questions[platform]
                    = new NicknameQuestion(platform, [confirm.Candidate],
                        DefiniteHero: true);
                _log.Info("Nickname: su " + platform
                    + " la cartella ha un solo giocatore, si chiede all'utente se e' lui");
                Changed?.Invoke();
                return;

            case NicknameDecision.Ask asked:
                _questions[platform] = new NicknameQuestion(platform,
                    asked.Candidates, DefiniteHero: false);
                _log.Info("Nickname: su " + platform + " ci sono le mani di "
                    + asked.Candidates.Count
                    + " giocatori, si chiede all'utente quale e' il suo");
                Changed?.Invoke();
                return;
        }
    }

    /// <summary>
    /// Fixes a platform's nickname, closes its question, then imports the
    /// hand histories that were held waiting for it.
    /// </summary>
    private void Fix(string platform, string nickname, bool fromCloud)
    {
        // The nickname is stored before the import, so files imported below no longer wait for it.
        _config.SetAccountNickname(platform, nickname);
        _questions.Remove(platform);

        _log.Info("Nickname fissato per " + platform + ", "
            + (fromCloud ? "dal server (un altro PC dello stesso account)"
                : "scelto dall'utente"));

        // imported by path, exactly the files that were held
        if (_held.Remove(platform, out var awaiting) && awaiting.Count > 0)
        {
            // The import runs synchronously on the caller's thread, over a copy of the held paths.
            var report = _importPaths([.. awaiting]);
            _log.Info($"Nickname: rilette {report.FilesProcessed} hand history in "
                + $"attesa su {platform}, +{report.HandsInserted} mani");
        }

        Changed?.Invoke();
    }

    /// <summary>
    /// Reads a platform's folder files and counts their players on the
    /// thread pool, one file at a time.
    /// </summary>
    private async Task<IReadOnlyList<HeroSighting>> CensusOfFolderAsync(
        string platform, CancellationToken ct)
    {
        // The file list is taken on the caller's thread. Only the reading and counting move to the
        // thread pool.
        var files = _folderFiles(platform);
        if (files.Count == 0)
            return [];

        // ReadAll is lazy, so each file is read on the pool thread as HeroCensus.Count enumerates
        // it.
        return await Task.Run(() => HeroCensus.Count(_registry, ReadAll(files)), ct);
    }

    /// <summary>
    /// Files that fail with an I/O or access error are skipped like unreadable ones. Any other
    /// exception leaves the census and is caught by RefreshAsync or AskAsync.
    /// </summary>
    private IEnumerable<string> ReadAll(IReadOnlyList<string> files)
    {
        foreach (var path in files)
        {
            string? text;
            try
            {
                text = _readFile(path);
            }
            catch (IOException)
            {
                text = null;
            }
            catch (UnauthorizedAccessException)
            {
                text = null;
            }

            if (text != null)
                yield return text;
        }
    }
}
