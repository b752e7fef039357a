namespace MelraNo.Core.Notifications;

/// <summary>
/// Le due email del form "Contatti": quella alla casella di servizio, col
/// numero del messaggio, e la conferma all'utente col riepilogo. L'oggetto
/// passa sempre dal sanificatore delle intestazioni.
/// </summary>
public static class SupportMailComposer
{
    /// <summary>
    /// Alla casella di servizio: il riepilogo del messaggio e i dati diagnostici,
    /// con Reply-To all'utente così la risposta dell'assistenza parte già giusta.
    /// </summary>
    public static EmailMessage ToSupport(string supportAddress, SupportSubmission s) => new(
        To: supportAddress,
        Subject: EmailHeaderSanitizer.Subject("[IxteTro] " + s.Subject),
        Body: SupportBody(s),
        ReplyTo: s.UserEmail);

    /// <summary>All'utente: conferma di ricezione con il riepilogo. Nella lingua dell'account.</summary>
    public static EmailMessage ToUser(string supportAddress, SupportSubmission s, string locale)
    {
        // This uses the local IsItalian. A null locale or one shorter than two characters gets
        // English. The "it" prefix is matched case-insensitively, so "IT" and "it-CH" count as
        // Italian.
        var it = IsItalian(locale);
        return new EmailMessage(
            To: s.UserEmail,
            Subject: EmailHeaderSanitizer.Subject(it
                ? "Abbiamo ricevuto la sua richiesta: " + s.Subject
                : "We received your request: " + s.Subject),
            Body: it ? UserBodyIt(s) : UserBodyEn(s),
            ReplyTo: supportAddress);
    }

    // Serve solo a scegliere la lingua.
    private static bool IsItalian(string locale) =>
        locale is not null && locale.Length >= 2 &&
        locale.StartsWith("it", StringComparison.OrdinalIgnoreCase);

    /// <summary>
    /// A null Category prints as "-". The "u" format renders CreatedAt in UTC with a trailing Z,
    /// not in Italian time.
    /// </summary>
    private static string SupportBody(SupportSubmission s) =>
$"Nuovo messaggio dal modulo Contatti.\r\n" +
$"\r\n" +
$"Da:        {s.UserEmail}\r\n" +
$"Account:   {s.AccountId}\r\n" +
$"Categoria: {s.Category ?? "-"}\r\n" +
$"Ricevuto:  {s.CreatedAt.ToString("u", System.Globalization.CultureInfo.InvariantCulture)}\r\n" +
$"\r\n" +
$"Oggetto:   {s.Subject}\r\n" +
$"\r\n" +
$"--- messaggio ---\r\n{s.Body}\r\n--- fine messaggio ---\r\n" +
$"\r\n{Diagnostics(s)}\r\n{LogSection(s)}";

    // Il log resta nel database; l'email ne porta solo il rimando con il numero del messaggio.
    private static string LogSection(SupportSubmission s)
    {
        // A blank excerpt adds no attachment section at all, not even an empty marker.
        if (string.IsNullOrWhiteSpace(s.LogExcerpt)) return string.Empty;
        // Only the exact category "crash" is described as a crash file. Everything else is called
        // a session log.
        var what = s.Category == "crash" ? "file di crash su disco" : "log della sessione";
        return $"\r\n--- allegato: {what} ({s.LogExcerpt.Length} caratteri) ---\r\n" +
            $"Il contenuto NON viaggia per email: si legge dalla riga {s.MessageId} della\r\n" +
            $"tabella support_messages, dove scade da solo dopo 30 giorni.\r\n--- fine allegato ---";
    }

    private static string UserBodyIt(SupportSubmission s) =>
$"Buongiorno,\r\n" +
$"\r\n" +
$"abbiamo ricevuto la sua richiesta, le risponderemo appena possibile.\r\n" +
$"\r\n" +
$"Qui di seguito il riepilogo della sua richiesta:\r\n" +
$"\r\n" +
$"Oggetto: {s.Subject}\r\n" +
$"\r\n" +
$"{s.Body}\r\n" +
$"{LogNote(s, italiano: true)}" +
$"\r\n" +
$"Cordiali saluti\r\n" +
$"IxteTro support team\r\n" +
$"\r\n" +
$"Può rispondere direttamente a questa email per aggiungere eventuali dettagli.";

    private static string UserBodyEn(SupportSubmission s) =>
$"Hi,\r\n" +
$"\r\n" +
$"we have received your request and will get back to you as soon as we can.\r\n" +
$"\r\n" +
$"Here is a summary of your request:\r\n" +
$"\r\n" +
$"Subject: {s.Subject}\r\n" +
$"\r\n" +
$"{s.Body}\r\n" +
$"{LogNote(s, italiano: false)}" +
$"\r\n" +
$"Kind regards\r\n" +
$"IxteTro support team\r\n" +
$"\r\n" +
$"You can reply directly to this email to add any further details.";

    // Solo l'indicazione dell'allegato col suo ingombro, non il contenuto.
    private static string LogNote(SupportSubmission s, bool italiano)
    {
        // Length counts UTF-16 characters, not bytes. The note uses bare \n breaks, unlike the
        // CRLF in the surrounding body.
        if (string.IsNullOrWhiteSpace(s.LogExcerpt)) return string.Empty;
        return italiano
            ? $"\nHa allegato anche il log ({s.LogExcerpt.Length} caratteri), che ci aiuta a capire cosa è successo.\n"
            : $"\nYou also attached the log ({s.LogExcerpt.Length} characters), which helps us understand what happened.\n";
    }

    /// <summary>
    /// Each missing diagnostic field prints as "-", so the line keeps its shape.
    /// </summary>
    private static string Diagnostics(SupportSubmission s) =>
        $"  Versione: {s.ClientVersion ?? "-"}   Ambiente: {s.Environment ?? "-"}   Sistema: {s.Os ?? "-"}";
}

/// <summary>
/// Il messaggio arrivato dal form "Contatti", con i dati diagnostici e
/// l'eventuale log allegato.
/// </summary>
public sealed record SupportSubmission(
    string MessageId,
    string UserEmail,
    string AccountId,
    string Subject,
    string Body,
    string? Category,
    string? ClientVersion,
    string? Environment,
    string? Os,
    string? LogExcerpt,
    DateTimeOffset CreatedAt);
