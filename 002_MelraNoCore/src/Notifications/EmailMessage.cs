using System.Text;

namespace MelraNo.Core.Notifications;

/// <summary>
/// Collapses a header value to one short line so that line breaks cannot start further headers.
/// </summary>
public static class EmailHeaderSanitizer
{
    // A mail subject is one header line; longer text is cut at this length.
    public const int MaxSubjectLength = 200;

    /// <summary>
    /// A mail header must be one plain text line and a subject a short one. Control characters
    /// (line breaks included) become spaces, runs of spaces collapse to one, leading and trailing
    /// spaces are dropped and the result is cut at <see cref="MaxSubjectLength"/>.
    /// </summary>
    public static string Subject(string raw)
    {
        // Null, empty and all-white input give an empty subject rather than an exception.
        if (string.IsNullOrWhiteSpace(raw))
            return string.Empty;

        // The capacity is capped at the limit, since no more than that many characters are ever
        // appended.
        var result = new StringBuilder(Math.Min(raw.Length, MaxSubjectLength));
        bool previousWasSpace = false;
        foreach (char original in raw)
        {
            // Line breaks and tabs count as control characters and become spaces here, so they
            // merge with neighbouring spaces below.
            char ch = char.IsControl(original) ? ' ' : original;
            if (ch == ' ')
            {
                // Spaces before the first visible character are skipped, which is what drops
                // leading spaces.
                if (previousWasSpace || result.Length == 0)
                    continue;
                previousWasSpace = true;
            }
            else
            {
                previousWasSpace = false;
            }

            result.Append(ch);
            // The cut may land just after a space; TrimEnd then removes it, so the result can be
            // shorter than the limit.
            if (result.Length >= MaxSubjectLength)
                break;
        }

        // Input that is spaces after replacement, such as only line breaks that are not white
        // space, still ends up empty here.
        return result.ToString().TrimEnd();
    }
}

/// <summary>
/// Attachments and ReplyTo are optional; a null list means a mail with no attachments.
/// </summary>
public sealed record EmailMessage(
    string To,
    string Subject,
    string Body,
    string? ReplyTo = null,
    IReadOnlyList<EmailAttachment>? Attachments = null);

/// <summary>
/// A file attached to an outgoing mail, such as the PDF of the Terms sent with the contract confirmation.
/// </summary>
public sealed record EmailAttachment(string FileName, string ContentType, byte[] Content);
