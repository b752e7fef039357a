using MelraNo.Core.Accounts;

namespace MelraNo.Core.Notifications;

/// <summary>
/// Le due comunicazioni di sicurezza che l'utente riceve quando il suo
/// account cambia: "la password è stata modificata" e "la cancellazione è
/// stata richiesta".
///
/// Sono email al titolare dell'account, informative, senza pulsanti, firmate
/// "IxteTro support team": non sono messaggi di marketing.
///
/// Stessa doppia colonna italiano/inglese degli altri messaggi.
/// </summary>
public static class SecurityMailComposer
{
    /// <summary>
    /// Il tipo del lavoro per il cambio di password.
    /// </summary>
    public const string PasswordChangedKind = "password_changed";

    /// Il tipo del lavoro per la richiesta di cancellazione.
    public const string DeletionRequestedKind = "deletion_requested";

    /// Il messaggio di una comunicazione di sicurezza, o null quando non è prevista (vuoto il
    /// destinatario, o un tipo ignoto). Il Reply-To è l'indirizzo di supporto, se c'è.
    public static EmailMessage? Compose(string kind, string to, DateTimeOffset occurredAt, string supportEmail)
    {
        // A blank recipient yields null instead of a message, so callers must treat null as "send
        // nothing".
        if (string.IsNullOrWhiteSpace(to)) return null;

        // A blank support address becomes a null Reply-To rather than an empty header value.
        var replyTo = string.IsNullOrWhiteSpace(supportEmail) ? null : supportEmail;
        // An unknown kind returns null rather than throwing. Only the two constants above produce
        // mail.
        return kind switch
        {
            PasswordChangedKind => new EmailMessage(to,
                EmailHeaderSanitizer.Subject("IxteTro - password modificata / password changed"),
                PasswordBody(occurredAt), replyTo),
            DeletionRequestedKind => new EmailMessage(to,
                EmailHeaderSanitizer.Subject("IxteTro - richiesta di cancellazione / account deletion requested"),
                DeletionBody(occurredAt), replyTo),
            _ => null
        };
    }

    /// <summary>
    /// No locale is taken here, so the Italian and English texts always travel together in one
    /// body, and the subject is bilingual too.
    /// </summary>
    private static string PasswordBody(DateTimeOffset when) =>
$"Gentile utente,\r\n" +
$"\r\n" +
$"la password del Suo account IxteTro è stata modificata il {ItalianTime.DateAndTime(when, italian: true)}.\r\n" +
$"\r\n" +
$"Se è stato Lei, non deve fare nulla.\r\n" +
$"\r\n" +
$"Se non riconosce questa operazione, usi subito \"Password dimenticata\" dall'App per\r\n" +
$"reimpostarla, e ci scriva rispondendo a questa email.\r\n" +
$"\r\n" +
$"-- IxteTro support team\r\n" +
$"\r\n" +
$"- - - - - - - - - - - - - - - - - - - - - - - - - - - - - - - - - - - - - - - -\r\n" +
$"\r\n" +
$"Dear user,\r\n" +
$"\r\n" +
$"the password of your IxteTro account was changed on {ItalianTime.DateAndTime(when, italian: false)}.\r\n" +
$"\r\n" +
$"If this was you, there is nothing to do.\r\n" +
$"\r\n" +
$"If you do not recognise this change, use \"Forgot password\" in the app right away to\r\n" +
$"reset it, and write to us by replying to this email.\r\n" +
$"\r\n" +
$"-- IxteTro support team";

    private static string DeletionBody(DateTimeOffset requestedAt)
    {
        // The date promised in the mail comes from AccountDeletionPolicy. The text says the
        // account can be restored until then, so it must match the real purge time.
        var purgeDue = AccountDeletionPolicy.PurgeDueAt(requestedAt);
        return
$"Gentile utente,\r\n" +
$"\r\n" +
$"abbiamo ricevuto la richiesta di cancellare l'account IxteTro associato a questo\r\n" +
$"indirizzo. L'account è già chiuso; i dati sui nostri server saranno eliminati\r\n" +
$"definitivamente il {ItalianTime.Date(purgeDue)}.\r\n" +
$"\r\n" +
$"Se non è stato Lei a chiederlo, risponda a questa email entro quella data: fino ad\r\n" +
$"allora possiamo riattivare l'account.\r\n" +
$"\r\n" +
$"-- IxteTro support team\r\n" +
$"\r\n" +
$"- - - - - - - - - - - - - - - - - - - - - - - - - - - - - - - - - - - - - - - -\r\n" +
$"\r\n" +
$"Dear user,\r\n" +
$"\r\n" +
$"we have received a request to delete the IxteTro account linked to this address.\r\n" +
$"The account is already closed; the data on our servers will be permanently erased on\r\n" +
$"{ItalianTime.Date(purgeDue)}.\r\n" +
$"\r\n" +
$"If you did not ask for this, reply to this email before that date: until then we can\r\n" +
$"restore the account.\r\n" +
$"\r\n" +
$"-- IxteTro support team";
    }
}
