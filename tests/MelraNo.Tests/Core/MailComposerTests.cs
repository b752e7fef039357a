using MelraNo.Core.Notifications;

namespace MelraNo.Tests.Core;

public class MailComposerTests
{
    private static readonly SupportSubmission Submission = new("m1", "user@example.org", "acc1", "Import\r\nBcc: x@y.z",
        "Il file non si importa.", "import", "1.0.0", "Development", "Linux", null, DateTimeOffset.Parse("2026-12-14T10:00:00Z"));

    [Fact]
    public void Support_mail_goes_to_support_with_reply_to_the_user_and_a_clean_subject()
    {
        var mail = SupportMailComposer.ToSupport("support@example.org", Submission);
        Assert.Equal("support@example.org", mail.To);
        Assert.Equal("user@example.org", mail.ReplyTo);
        Assert.DoesNotContain('\n', mail.Subject);
        Assert.Contains("Il file non si importa.", mail.Body);
    }

    [Fact]
    public void Support_receipt_speaks_the_users_language()
    {
        Assert.StartsWith("Abbiamo ricevuto", SupportMailComposer.ToUser("support@example.org", Submission, "it-CH").Subject);
        Assert.DoesNotContain("Abbiamo ricevuto", SupportMailComposer.ToUser("support@example.org", Submission, "en").Subject);
    }
}
