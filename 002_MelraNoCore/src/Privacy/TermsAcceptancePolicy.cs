namespace MelraNo.Core.Privacy;

/// <summary>
/// Quanto tempo tenere le accettazioni dei Termini di Servizio: lo stesso periodo di <see cref="LegalProofRetention.Years" />.
/// </summary>
public static class TermsAcceptancePolicy
{
    /// <summary>
    /// La data prima della quale le accettazioni possono essere cancellate.
    /// </summary>
    public static DateTimeOffset CutoffAt(DateTimeOffset now) => LegalProofRetention.CutoffAt(now);
}
