namespace MelraNo.Core.Privacy;

/// <summary>
/// Per quanto tempo conservare le prove del consenso e del recesso.
/// </summary>
public static class LegalProofRetention
{
    /// <summary>
    /// Dieci anni, tempo di prescrizione delle azioni civili per i contratti.
    /// </summary>
    public const int Years = 10;

    /// <summary>La data prima della quale le prove possono essere cancellate.</summary>
    public static DateTimeOffset CutoffAt(DateTimeOffset now) => now.AddYears(-Years);
}
