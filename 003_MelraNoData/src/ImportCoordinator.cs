using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using MelraNo.Core.Parsing;

namespace MelraNo.Data
{
    /// <summary>
    /// Imports hand history — either the files a platform root holds, or files the
    /// operator picked themselves — and gathers the per-file results into the one
    /// <see cref="ImportRunReport"/> the screen shows as a batch.
    ///
    /// Everything platform- or OS-specific is handed in, so this owns no file system
    /// access and can be exercised without a GUI; the wiring supplies the real delegates.
    /// </summary>
    public sealed class ImportCoordinator
    {
        /// <summary>
        /// Optional; when null, MostRecentFirst returns its input unchanged and files are imported
        /// in enumeration order.
        /// </summary>
        private readonly Func<string, IReadOnlyList<string>> foldersFor;
        private readonly Func<string, string, IReadOnlyList<string>> enumerateHhFiles;
        private readonly Func<string, string> readFile;
        private readonly Func<string, string, string, ImportResult> importText;
        private readonly Func<string, DateTime> modifiedAt;

        public ImportCoordinator(
            Func<string, IReadOnlyList<string>> foldersFor,
            Func<string, string, IReadOnlyList<string>> enumerateHhFiles,
            Func<string, string> readFile,
            Func<string, string, string, ImportResult> importText,
            Func<string, DateTime> modifiedAt = null)
        {
            this.foldersFor = foldersFor;
            this.enumerateHhFiles = enumerateHhFiles;
            this.readFile = readFile;
            this.importText = importText;
            this.modifiedAt = modifiedAt;
        }

        /// <summary>The watch folders <see cref="AutoImport"/> reads — empty when none.</summary>
        public IReadOnlyList<string> FoldersFor(string platformCode) => foldersFor(platformCode);

        /// <summary>
        /// Watch folders → every hand history file there → import each → report.
        /// With no folder configured, an empty report that says so.
        /// </summary>
        public ImportRunReport AutoImport(string platformCode)
        {
            var folders = foldersFor(platformCode);
            // No folder means nothing is enumerated or read, and FolderConfigured false lets the
            // screen tell this apart from an empty folder.
            if (folders.Count == 0)
                return new ImportRunReport(Array.Empty<ImportFileResult>(), FolderConfigured: false);

            // Two registrations can point at the same folder; each path is imported
            // only once per run.
            var files = MostRecentFirst(folders.SelectMany(folder => enumerateHhFiles(platformCode, folder))
                    .Distinct(StringComparer.OrdinalIgnoreCase)
                    .ToList());

            // The read is wrapped in a delegate so it runs inside RunFiles' per-file try, and a
            // file that cannot be read fails alone.
            return RunFiles(files.Select(p => (FileName(p), (Func<string>)(() => readFile(p)))), platformCode);
        }

        /// <summary>
        /// The same paths, the most recently written first, ties broken by path in
        /// descending order. Unchanged when no way to ask for a file's write time was given.
        /// </summary>
        public IReadOnlyList<string> MostRecentFirst(IReadOnlyList<string> paths)
        {
            if (modifiedAt == null) return paths;

            var order = new List<string>();
            // OrderByDescending takes each path's write time once. This call is outside the
            // per-file try, so if modifiedAt throws, AutoImport ends before any file is read. Ties
            // are broken by path, descending and ignoring case, so "B.txt" comes before "a.txt".
            order.AddRange(paths.OrderByDescending(modifiedAt)
                .ThenByDescending(p => p, StringComparer.OrdinalIgnoreCase));
            return order.AsReadOnly();
        }

        /// <summary>Files picked by the operator, each as (file name, its text).</summary>
        /// <param name="items">The picked files, text already read by the caller.</param>
        public ImportRunReport ImportTexts(IEnumerable<(string FileName, string Text)> items)
            => RunFiles(items.Select(i => (i.FileName, (Func<string>)(() => i.Text))), null);

        /// <summary>
        /// Like <see cref="ImportTexts"/>, but from paths: each file is read only when it is
        /// reached, so a file that cannot be read is that file's error alone.
        /// </summary>
        public ImportRunReport ImportPaths(IEnumerable<string> paths)
            => RunFiles(paths.Select(p => (FileName(p), (Func<string>)(() => readFile(p)))), null);

        /// <summary>
        /// platformCode is null for picked files and is passed to importText as given.
        /// </summary>
        private ImportRunReport RunFiles(
            IEnumerable<(string FileName, Func<string> ReadText)> files, string platformCode)
        {
            var results = new List<ImportFileResult>();
            // Only the first matching file in input order supplies each sample; later files never
            // replace it.
            string variantSample = null;
            string unclaimedSample = null;
            foreach (var (fileName, readText) in files)
            {
                ImportResult r;
                try
                {
                    // Read inside the try: a failed read in a batch is one file's
                    // error, not a reason to abandon the rest of the batch.
                    string text = readText();
                    r = importText(platformCode, fileName, text);
                    // Keep the head of the first file with an unsupported variant.
                    if (variantSample == null && r.HasUnsupportedVariant)
                        variantSample = Head(text);
                    // Keep the head of the first file whose hands belong to no nickname.
                    if (unclaimedSample == null && r.HasUnclaimedHandHistory)
                        unclaimedSample = Head(text);
                }
                catch (Exception e)
                {
                    // A read or import failure becomes a result of zeros that carries only the
                    // exception message, so the file still counts toward FilesProcessed.
                    r = new ImportResult(0, 0, 0, 0, e.Message, 0, 0, null, 0, null, 0, default, null, 0, null, 0, null);
                }

                // Results stay in input order, which WorstFile relies on when health ties keep the
                // earliest file.
                results.Add(new ImportFileResult(fileName, r));
            }

            var report = new ImportRunReport(results, FolderConfigured: true,
                variantSample, unclaimedSample);
            return report;
        }

        private static string FileName(string path) => Path.GetFileName(path);

        /// <summary>First 20,000 characters kept as a sample for an issue report.</summary>
        private const int VariantSampleMaxLength = 20_000;

        /// <summary>
        /// A 25,000-character file keeps its first 20,000 characters; shorter text is returned
        /// whole.
        /// </summary>
        private static string Head(string text)
            => text.Length > VariantSampleMaxLength ? text.Substring(0, VariantSampleMaxLength) : text;
    }
}
