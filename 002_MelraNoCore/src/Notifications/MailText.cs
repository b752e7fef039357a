namespace MelraNo.Core.Notifications;

/// <summary>
/// The shared text of the mail corpus. The two transactional senders —
/// receipts, and license certificates — carried the same legal-identity signature and the same
/// scheme-stripping independently; one copy of each, shared, serves both.
/// </summary>
public static class MailText
{
    /// <summary>
    /// Only this exact lowercase https scheme is stripped; http or an upper-case prefix is left as
    /// given.
    /// </summary>
    const string Scheme = "https://";

    /// <summary>
    /// The legal identity of the owner — the signature every consumer mail and receipt carries,
    /// in the reader's language. The owner facts arrive as runtime settings.
    /// </summary>
    public static string Signature(LegalIdentity legal, bool italian)
    {
        // Fields are printed as they are, so an incomplete identity yields blank lines rather than
        // an error; IsComplete is the gate for that.
        ArgumentNullException.ThrowIfNull(legal);

        var phone = italian ? "Telefono" : "Telephone";
        return $"{legal.Name}\n{legal.Address}\n{legal.TaxId}\n{phone}: {legal.Phone}\nEmail: {legal.PrivacyEmail}";
    }

    /// <summary>
    /// A URL with its scheme removed — how it reads on paper. An address without the scheme
    /// washed out: a mail client, correctly, leaves a non-link alone.
    /// </summary>
    public static string Address(string url)
    {
        ArgumentNullException.ThrowIfNull(url);

        return url.StartsWith(Scheme, StringComparison.Ordinal)
            ? url[Scheme.Length..]
            : url;
    }
}
