namespace MelraNo.Data
{
    /// <summary>
    /// Outcome of a one-time copy of hands saved by an earlier build into the current one.
    /// </summary>
    /// <param name="Migrated">False when there was nothing to copy or the attempt failed.</param>
    /// <param name="HandsCopied">Hands brought into the current build.</param>
    /// <param name="MovementsCopied">Movements brought in when this pass ran.</param>
    /// <param name="SkipReason">
    /// Short text for the debug log when <paramref name="Migrated"/> is false; null on success.
    /// </param>
    public sealed record LegacyMigrationResult(
        bool Migrated,
        int HandsCopied,
        int MovementsCopied,
        string SkipReason)
    {
        /// <summary>
        /// Migrated is true even when both counts are zero, and SkipReason stays null.
        /// </summary>
        public static LegacyMigrationResult Done(int hands, int movements) =>
            new(true, hands, movements, null);

        /// <summary>
        /// Counts are always zero here, and the reason is the only detail the debug log receives.
        /// </summary>
        public static LegacyMigrationResult Skipped(string reason) =>
            new(false, 0, 0, reason);
    }
}
