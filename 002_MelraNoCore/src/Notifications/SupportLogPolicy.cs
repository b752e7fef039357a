namespace MelraNo.Core.Notifications;

/// <summary>
/// La durata del log allegato e del testo dei messaggi del form "Contatti".
///
/// Due cifre diverse, di proposito: il log del client porta dentro di tutto
/// e serve poco, il testo del messaggio è una conversazione con il titolare.
/// </summary>
public static class SupportLogPolicy
{
    /// Il log (client e crash su disco): 30 giorni dopo la richiesta non serve più.
    public static readonly TimeSpan LogRetention = TimeSpan.FromDays(30);

    /// Il testo del messaggio: due anni.
    public static readonly TimeSpan MessageRetention = TimeSpan.FromDays(730);

    /// <summary>
    /// Example: with now on the 31st, the log cutoff is the 1st, 30 days earlier.
    /// </summary>
    public static DateTimeOffset CutoffAt(DateTimeOffset now) => now - LogRetention;

    /// <summary>
    /// Two years here means exactly 730 days, with no leap-day adjustment.
    /// </summary>
    public static DateTimeOffset MessageCutoffAt(DateTimeOffset now) => now - MessageRetention;
}
