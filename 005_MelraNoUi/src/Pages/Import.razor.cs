using System.Text;
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Forms;
using MelraNo.Cloud.Subscriptions;
using MelraNo.Core.Diagnostics;
using MelraNo.Core.Localization;
using MelraNo.Core.Parsing;
using MelraNo.Core.Players;
using MelraNo.Data;
using MelraNo.Ui.Components;
using MelraNo.Ui.Localization;
using MelraNo.Ui.Services;

namespace MelraNo.Ui.Pages;

[Route("/import")]
public partial class Import : ComponentBase, IDisposable
{
    [Inject] private ILocalizer L { get; set; } = null!;
    [Inject] private AccountNicknameService Nicknames { get; set; } = null!;
    [Inject] private UnsupportedVariantNotifier VariantNotifier { get; set; } = null!;
    [Inject] private HandParserRegistry Registry { get; set; } = null!;
    [Inject] private ParserHealthAlert ParserAlert { get; set; } = null!;
    [Inject] private IActivityLog Log { get; set; } = null!;
    [Inject] private FileDropBroker FileDrop { get; set; } = null!;
    [Inject] private IReadOnlyList<PlatformOption> Platforms { get; set; } = Array.Empty<PlatformOption>();
    [Inject] private HandsRepository Hands { get; set; } = null!;
    [Inject] private ImportCoordinator Coord { get; set; } = null!;
    [Inject] private EntitlementService Entitlements { get; set; } = null!;

    private string platform = "";
    private int handsCount;
    private bool busy;
    private ImportRunReport? report;
    private NicknameQuestion? fileQuestion;
    private IReadOnlyList<string> folderPaths = Array.Empty<string>();
    private string acceptedExtensions = "";
    /// <summary>Stringa `accept` per l'<c>&lt;InputFile&gt;</c>: le
    /// estensioni del registro separate da virgole.</summary>
    private string acceptFilter = "";

    /// <summary>I file ancora da chiedere per i nickname mancanti.
    /// Una domanda alla volta, in coda.</summary>
    private readonly Queue<NicknameQuestion> fileQuestions = new();

    /// <summary>L'import a mano in attesa che l'utente risponda alle
    /// domande in coda; <c>null</c> fuori da quel caso (lo stesso schema
    /// di <see cref="awaitingAutoPlatform"/> per l'automatico).</summary>
    private Func<ImportRunReport>? pendingManualImport;

    protected override void OnInitialized()
    {
        // This display list uses ", ", while the accept attribute on the next line needs the bare
        // ',' separator.
        acceptedExtensions = string.Join(", ", Registry.AllFileExtensions);
        acceptFilter = string.Join(',', Registry.AllFileExtensions);
        handsCount = Hands.CountHands();
        // Drag&drop reale: se un file viene trascinato nella finestra
        // mentre questa pagina e' aperta, va elaborato subito. Solo se non
        // e' gia' in corso un import, cosi' un drag "di troppo" durante un
        // calcolo non si accumula in coda silenziosa.
        FileDrop.FilesDropped += OnFilesDropped;
        Nicknames.Changed += OnNicknamesChanged;
    }

    /// <summary>
    /// Runs as an event handler, so exceptions have no awaiting caller. InvokeAsync moves the work
    /// onto the renderer before component state is read or changed.
    /// </summary>
    private async void OnFilesDropped(IReadOnlyList<string> paths)
    {
        // Riportare la chiamata sul thread del renderer prima di toccare
        // stato del componente o chiamare StateHasChanged.
        await InvokeAsync(async () =>
        {
            // A drop that arrives while an import or a nickname question is in progress is
            // dropped, not queued. Busy stays true until the pending manual import has run.
            if (busy)
            {
                return;
            }
            // I testi servono alle domande sui nickname; l'import vero
            // rilegge i file dai loro percorsi.
            var texts = new List<string>();
            foreach (var path in paths)
            {
                try
                {
                    // The text is read only so nickname questions can be asked. A file that fails
                    // here gets no question, but its path still goes to ImportPaths below.
                    texts.Add(File.ReadAllText(path, Encoding.UTF8));
                }
                catch (IOException)
                {
                    // File non leggibile: nessuna domanda per lui.
                }
                catch (UnauthorizedAccessException)
                {
                    // File non accessibile: nessuna domanda per lui.
                }
            }
            // The import closure reads the files again from their paths, so it imports the files
            // as they are when the last question is answered.
            await StartManualAsync(texts, () => Coord.ImportPaths(paths));
            // The drop event comes from outside the component's own event handling, so the render
            // must be requested explicitly.
            StateHasChanged();
        });
    }

    public void Dispose()
    {
        // Without both unsubscriptions, drops and nickname changes would keep reaching a disposed
        // page.
        FileDrop.FilesDropped -= OnFilesDropped;
        Nicknames.Changed -= OnNicknamesChanged;
    }

    /// <summary>Cartelle configurate per la piattaforma scelta; nessuna
    /// se non ne e' scelta una.</summary>
    private void OnPlatformChange() =>
        folderPaths = string.IsNullOrEmpty(platform) ? Array.Empty<string>() : Coord.FoldersFor(platform);

    /// <summary>Import automatico dell'intera cartella della piattaforma.</summary>
    private async Task RunAutoImport()
    {
        if (string.IsNullOrEmpty(platform))
        {
            return;
        }
        busy = true;
        nicknameNotice = null;
        // Prima si decide il nickname dell'account per la cartella (o si
        // rinvia alla domanda), poi si importa.
        var decision = await Nicknames.EnsureForFolderAsync(platform);
        // The hand cap is read from the entitlement: it is fetched before the import.
        await Entitlements.GetAsync();
        switch (decision)
        {
            // The import is deferred, not refused. Recording the platform lets OnNicknamesChanged
            // resume it once the nickname is settled. Busy is cleared so the page stays usable
            // meanwhile.
            case NicknameDecision.Ask or NicknameDecision.Confirm:
                awaitingAutoPlatform = platform;
                nicknameNotice = L["import.nickname.pending"];
                busy = false;
                return;
            default:
                // Every other decision, Wait included, imports at once. The notice appears only
                // for Wait, and only if some hands actually stayed unassigned.
                RunAutoImportNow(platform);
                // Import fatto senza nickname deciso: se restano mani in
                // attesa del nickname, l'utente ne viene avvisato.
                if (decision is NicknameDecision.Wait && report?.HandsAwaitingNickname > 0)
                {
                    nicknameNotice = string.Format(L["import.nickname.unverified"], Registry.Label(platform));
                }
                return;
        }
    }

    /// <summary>Cartella il cui nick e' in domanda dal click
    /// sull'Importa automatico; <c>null</c> fuori da quel caso.</summary>
    private string? awaitingAutoPlatform;

    /// <summary>L'import automatico vero e proprio, a *nick deciso*:
    /// condiviso tra il primo giro e il rientro dalla domanda quando il
    /// nick arriva (scelto o confermato).</summary>
    private void RunAutoImportNow(string code)
    {
        busy = true;
        report = Coord.AutoImport(code);
        LogImport(report);
        handsCount = Hands.CountHands();
        busy = false;
    }

    /// <summary>Quando il nick della piattaforma aspettata e' deciso,
    /// l'import automatico riprende da solo, senza un secondo click. Se
    /// non resta nessuna domanda per quella piattaforma e il nick manca
    /// ancora, l'attesa si annulla da sola.</summary>
    private void OnNicknamesChanged()
    {
        // Changed is not awaited here and may be raised off the renderer, hence InvokeAsync.
        InvokeAsync(() =>
        {
            if (awaitingAutoPlatform is not { } code)
            {
                return;
            }
            if (Nicknames.NicknameOf(code) is not null)
            {
                // The wait is cleared before importing, so a later Changed event cannot start the
                // same import a second time.
                awaitingAutoPlatform = null;
                nicknameNotice = null;
                RunAutoImportNow(code);
            }
            else if (!Nicknames.Questions.Any(q => q.PlatformCode == code))
            {
                awaitingAutoPlatform = null;
                nicknameNotice = string.Format(L["import.nickname.cancelled"], Registry.Label(code));
            }
            StateHasChanged();
        });
    }

    /// <summary>L'avviso che segue la decisione sul nickname: la certezza
    /// resta all'utente, il prodotto non indovina e non sostituisce in
    /// silenzio.</summary>
    private string? nicknameNotice;

    /// <summary>Import manuale dei file trascinati/scelti nell'InputFile.</summary>
    private async Task OnManualFiles(InputFileChangeEventArgs e)
    {
        // Busy is set before reading, so the dropzone locks while large files load.
        busy = true;
        var items = new List<(string Name, string Text)>();
        // At most 1000 files per pick. Each file is read whole into memory, up to 64 * 1024 * 1024
        // = 67,108,864 bytes.
        foreach (var browserFile in e.GetMultipleFiles(1000))
        {
            using var stream = browserFile.OpenReadStream(maxAllowedSize: 64 * 1024 * 1024);
            using var reader = new StreamReader(stream, Encoding.UTF8);
            items.Add((browserFile.Name, await reader.ReadToEndAsync()));
        }

        // Se nei file c'e' un nickname che non e' tra quelli noti, si
        // chiede prima di importare.
        await StartManualAsync(items.Select(i => i.Text).ToList(), () => Coord.ImportTexts(items));
    }

    /// <summary>Fa le domande sui nickname per i testi scelti e importa
    /// subito se non ce ne sono, altrimenti dopo l'ultima risposta.</summary>
    private async Task StartManualAsync(
        IReadOnlyList<string> texts, Func<ImportRunReport> importNow)
    {
        // Busy stays true for as long as questions are pending. It is cleared only in
        // RunManualImport.
        busy = true;
        nicknameNotice = null;
        var questions = await Nicknames.QuestionsForChosenFilesAsync(texts);
        await Entitlements.GetAsync();
        if (questions.Count == 0)
        {
            RunManualImport(importNow);
            return;
        }
        foreach (var question in questions)
        {
            fileQuestions.Enqueue(question);
        }
        // The import is held back until the queue is empty. The first question is shown now, and
        // each answer shows the next one.
        pendingManualImport = importNow;
        fileQuestion = fileQuestions.Dequeue();
    }

    private void OnFileQuestionChosen(string nickname)
    {
        // A nickname is recorded only against the question on screen. "None" moves on without
        // recording anything.
        if (fileQuestion is { } answered)
        {
            Nicknames.Choose(answered.PlatformCode, nickname);
        }
        NextFileQuestion();
    }

    private void OnFileQuestionNone() => NextFileQuestion();

    private void NextFileQuestion()
    {
        if (fileQuestions.Count > 0)
        {
            fileQuestion = fileQuestions.Dequeue();
            return;
        }
        fileQuestion = null;
        if (pendingManualImport is { } importNow)
        {
            // The pending import is cleared before it runs, so each batch is imported exactly
            // once.
            pendingManualImport = null;
            RunManualImport(importNow);
        }
    }

    /// <summary>L'import manuale vero e proprio, a *nick deciso*:
    /// condiviso tra il primo giro e il ritorno dalla domanda.</summary>
    private void RunManualImport(Func<ImportRunReport> importNow)
    {
        busy = true;
        report = importNow();
        LogImport(report);
        handsCount = Hands.CountHands();
        busy = false;
    }

    /// <summary>Testo della riga di un file nel report: i conteggi non
    /// nulli oppure il motivo per cui il file non ha dato mani.</summary>
    private string RowText(ImportResult r)
    {
        var parts = new List<string>(3);
        if (r.HandsInserted > 0)
        {
            parts.Add(string.Format(L["import.report.row_inserted"], r.HandsInserted));
        }
        if (r.HandsSkipped > 0)
        {
            parts.Add(string.Format(L["import.report.row_skipped"], r.HandsSkipped));
        }
        if (r.HandsCapped > 0)
        {
            parts.Add(string.Format(L["import.report.row_capped"], r.HandsCapped));
        }
        if (r.HandsOtherPlayer > 0)
        {
            parts.Add(string.Format(L["import.report.row_other_player"], r.HandsOtherPlayer, r.OtherPlayerSample));
        }
        if (r.HandsAwaitingNickname > 0)
        {
            parts.Add(string.Format(L["import.report.row_awaiting"], r.HandsAwaitingNickname));
        }
        // Counts take priority. The reasons below apply only when every count is zero, and the
        // first match wins. For example, a file with both an unsupported variant and excluded
        // blocks shows only the unsupported-variant text.
        if (parts.Count > 0)
        {
            return string.Join(" · ", parts);
        }
        if (r.HasUnsupportedVariant)
        {
            return string.Format(L["import.report.row_unsupported"], Registry.Label(r.UnsupportedVariantPlatform));
        }
        if (r.HasUnclaimedHandHistory)
        {
            return string.Format(L["import.report.row_unclaimed"], Registry.Label(r.UnclaimedPlatform));
        }
        if (r.BlocksExcluded > 0)
        {
            return L["import.report.row_no_cash"];
        }
        if (r.BlocksAnonymous > 0)
        {
            return L["import.report.row_anonymous"];
        }
        if (r.BlocksUnreadable > 0)
        {
            return L["import.report.row_unreadable"];
        }
        if (r.FileUnclaimed == UnclaimedFileKind.Foreign)
        {
            return L["import.report.row_foreign"];
        }
        return L["import.report.row_empty"];
    }

    /// <summary>Una riga nel registro azioni per ogni import: è la traccia
    /// su cui si basa la diagnosi di una cartella che si svuota senza
    /// spiegazioni — ridondante con il report sullo schermo se
    /// l'utente è dentro l'app, preziosa se non lo è.</summary>
    private void LogImport(ImportRunReport rep)
    {
        // Nothing is logged when no folder is configured, not even the summary line.
        if (!rep.FolderConfigured)
        {
            return;
        }
        if (rep.ErrorCount > 0)
        {
            Log.Warn($"Import: {rep.HandsInserted} mani da {rep.FilesProcessed} file, {rep.HandsSkipped} gia' presenti, {rep.ErrorCount} in errore");
        }
        else
        {
            Log.Info($"Import: {rep.HandsInserted} mani da {rep.FilesProcessed} file ({rep.HandsSkipped} gia' presenti)");
        }
        // Variante di client riconosciuta ma non supportata: riga di
        // registro, avviso del parser e segnalazione del file.
        if (rep.UnsupportedVariantPlatform is { } unsupported
            && rep.UnsupportedVariantFile is { } unsupportedFile)
        {
            // The log line, the parser alert and the file report go together, and only when both
            // the platform and the file name are known.
            Log.Warn($"Variante di client non supportata ({unsupported}): {unsupportedFile}");
            ParserAlert.RaiseUnsupportedVariant(unsupported, rep.BlocksUnsupportedVariant, "import", AppInfo.Version);
            VariantNotifier.Report(unsupported, unsupportedFile, rep.UnsupportedVariantSample, UnsupportedVariantNotifier.NoticeKind.UnsupportedVariant);
        }
        // Hand history di cui nessun parser ha riconosciuto il formato.
        if (rep.UnclaimedPlatform is { } unclaimed && rep.UnclaimedFileName is { } unclaimedFile)
        {
            Log.Warn($"Hand history illeggibile ({unclaimed}): {unclaimedFile}");
            ParserAlert.RaiseUnclaimed(unclaimed, "import", AppInfo.Version);
            VariantNotifier.Report(unclaimed, unclaimedFile, rep.UnclaimedSample, UnsupportedVariantNotifier.NoticeKind.UnclaimedNickname);
        }

        // Salute del parser: l'import prosegue comunque, ma si aggiunge
        // un avviso e una riga di registro. Il peggiore tra i file del
        // lotto, non la somma.
        var health = rep.Health;

        // Healthy batches leave no trace. Critical is logged as an error, any other verdict as a
        // warning. The alert is raised in both cases.
        if (health is not ParserHealthVerdict.Healthy)
        {
            var message = ParserHealthReport.Describe(
                health, rep.WorstFileHandsRead,
                rep.WorstFileBlocksUnreadable, rep.WorstFileBlocksUnrecognized, "import");
            // The file name is added only when the report names a worst file.
            if (rep.WorstFile is { } worstFile)
            {
                message += " (" + worstFile.FileName + ")";
            }
            if (health is ParserHealthVerdict.Critical)
            {
                Log.Error(message);
            }
            else
            {
                Log.Warn(message);
            }
            ParserAlert.Raise(health, rep.FailingPlatform, rep.WorstFileHandsRead,
                rep.WorstFileBlocksUnreadable, rep.WorstFileBlocksUnrecognized, "import", AppInfo.Version);
        }
    }
}
