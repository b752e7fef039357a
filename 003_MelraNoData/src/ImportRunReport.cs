using System.Collections.Generic;
using System.Linq;
using MelraNo.Core.Parsing;

namespace MelraNo.Data
{
    /// <summary>
    /// A completed import over a batch of files: the per-file results plus the batch
    /// roll-up the screen reports (files imported, hands saved vs skipped-as-duplicate,
    /// and how many files failed outright). Pure — <see cref="FilesProcessed"/>
    /// is the number of files attempted, so a file that errored still counts as
    /// a file processed, matching the screen's "N file or files processed" line.
    /// </summary>
    /// <param name="Files">The per-file results, in the order they were imported.</param>
    /// <param name="FolderConfigured">Whether the import behind this report looked in a root folder at all.</param>
    /// <param name="UnsupportedVariantSample">
    /// The head of the first file holding an unsupported variant, for an issue report; null when none.
    /// </param>
    /// <param name="UnclaimedSample">
    /// The head of the first file whose hands belong to no nickname of the account, for an issue report;
    /// null when none.
    /// </param>
    public sealed record ImportRunReport(
        IReadOnlyList<ImportFileResult> Files,
        bool FolderConfigured = true,
        string UnsupportedVariantSample = null,
        string UnclaimedSample = null)
    {
        /// <summary>Files attempted — the screen's "N file(s) processed" figure.</summary>
        public int FilesProcessed => Files.Count;

        /// <summary>New hands stored across the batch.</summary>
        public int HandsInserted => Files.Sum(f => f.Result.HandsInserted);

        /// <summary>Hands skipped across the batch because they were already stored.</summary>
        public int HandsSkipped => Files.Sum(f => f.Result.HandsSkipped);

        /// <summary>Files that could not be read or imported at all.</summary>
        public int ErrorCount => Files.Count(f => f.Result.Error != null);

        /// <summary>Hands in the batch that were not stored in full.</summary>
        public int HandsCapped => Files.Sum(f => f.Result.HandsCapped);

        /// <summary>Blocks across the batch that could not be parsed.</summary>
        public int BlocksUnreadable => Files.Sum(f => f.Result.BlocksUnreadable);

        /// <summary>Blocks across the batch that nothing recognized as a hand.</summary>
        public int BlocksUnrecognized => Files.Sum(f => f.Result.BlocksUnrecognized);

        /// <summary>
        /// The batch's <see cref="ParserHealthVerdict"/> — the worst across files, so one bad
        /// file sets the verdict for the whole run.
        /// </summary>
        public ParserHealthVerdict Health => WorstFile?.Result.Health ?? ParserHealthVerdict.Healthy;

        /// <summary>The file behind <see cref="Health"/>; null when the batch is empty.</summary>
        public ImportFileResult WorstFile => Files.Count == 0
            ? null
            : Files.Aggregate((a, b) => b.Result.Health > a.Result.Health ? b : a);

        /// <summary>Hands the <see cref="WorstFile"/> read; 0 when the batch is empty.</summary>
        public int WorstFileHandsRead => WorstFile?.Result.HandsRead ?? 0;

        /// <summary>Blocks the <see cref="WorstFile"/> could not parse; 0 when the batch is empty.</summary>
        public int WorstFileBlocksUnreadable => WorstFile?.Result.BlocksUnreadable ?? 0;

        /// <summary>Blocks the <see cref="WorstFile"/> left unrecognized; 0 when the batch is empty.</summary>
        public int WorstFileBlocksUnrecognized => WorstFile?.Result.BlocksUnrecognized ?? 0;

        /// <summary>The platform behind the worst file's unreadable hands, else the first file's that has one.</summary>
        public string FailingPlatform
            => WorstFile?.Result.FailingPlatform
               ?? Files.Select(f => f.Result.FailingPlatform).FirstOrDefault(p => p != null);

        /// <summary>The platform whose hands include a variant that cannot be imported, if any.</summary>
        public string UnsupportedVariantPlatform
            => Files.Select(f => f.Result.UnsupportedVariantPlatform)
                .FirstOrDefault(p => p != null);

        /// <summary>The first file holding an unsupported variant; null when none.</summary>
        public string UnsupportedVariantFile
            => Files.FirstOrDefault(f => f.Result.HasUnsupportedVariant)?.FileName;

        /// <summary>Blocks left unread because their variant is not supported; 0 when there are none.</summary>
        public int BlocksUnsupportedVariant
            => Files.Sum(f => f.Result.BlocksUnsupportedVariant);

        /// <summary>Anonymous blocks across the batch.</summary>
        public int BlocksAnonymous
            => Files.Sum(f => f.Result.BlocksAnonymous);

        /// <summary>Hands that name a player who is not the open one; counted, skipped, never stored.</summary>
        public int HandsOtherPlayer
            => Files.Sum(f => f.Result.HandsOtherPlayer);

        /// <summary>The first such other player found in the batch; for the message.</summary>
        public string OtherPlayerSample
            => Files.Select(f => f.Result.OtherPlayerSample).FirstOrDefault(n => n != null);

        /// <summary>Hands left with no nickname to match at all; 0 when the account is set up.</summary>
        public int HandsAwaitingNickname
            => Files.Sum(f => f.Result.HandsAwaitingNickname);

        /// <summary>The platforms among the files whose hands are still owned by no nickname — empty when none.</summary>
        public IReadOnlyList<string> AwaitingNicknamePlatforms
            => Files.Select(f => f.Result.AwaitingNicknamePlatform)
                .OfType<string>()
                .Distinct(System.StringComparer.Ordinal)
                .ToList();

        /// <summary>The platform of the first file whose hands belong to no nickname, if any.</summary>
        public string UnclaimedPlatform
            => Files.FirstOrDefault(f => f.Result.HasUnclaimedHandHistory)?.Result.UnclaimedPlatform;

        /// <summary>The file behind <see cref="UnclaimedPlatform"/>; null when none.</summary>
        public string UnclaimedFileName
            => Files.FirstOrDefault(f => f.Result.HasUnclaimedHandHistory)?.FileName;

        /// <summary>How many files held hands for no nickname of the account.</summary>
        public int FilesUnclaimedHandHistory
            => Files.Count(f => f.Result.HasUnclaimedHandHistory);

        /// <summary>How many files were found to belong to someone other than this account.</summary>
        public int FilesForeign
            => Files.Count(f => f.Result.FileUnclaimed == UnclaimedFileKind.Foreign);
    }
}
