using MelraNo.Core.Notifications;
using MelraNo.Core.Privacy;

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

    [Fact]
    public void Renewal_security_purchase_contract_and_withdrawal_texts_carry_their_own_dates_amounts_terms_and_names()
    {
        var legal = new LegalIdentity("Titolare", "Via Roma 1, Milano", "IT00000000000", "privacy@example.org", "+39 02 0000000");
        var terms = new TermsDocument(new Dictionary<string, byte[]> { [TermsDocument.FileName(true)] = [1], [TermsDocument.FileName(false)] = [2] });
        var monday = DateTimeOffset.Parse("2026-12-14T10:00:00Z");

        // The period ends at 00:30 of 6 December, Italian time: cancelling is open up to the day before.
        var notice = new RenewalNotice("app", "gold", "monthly", DateTimeOffset.Parse("2026-12-05T23:30:00Z"));
        var renewal = RenewalMailComposer.ToUser(legal, "user@example.org", "it-IT", notice);
        Assert.EndsWith("06/12/2026", renewal.Subject);
        Assert.Contains("Fino al 05/12/2026 compreso", renewal.Body);
        Assert.Throws<InvalidOperationException>(() => RenewalMailComposer.ToUser(LegalIdentity.Empty, "user@example.org", "it-IT", notice));

        // Security notices: the time in Italian time, the purge 30 days after the request, nothing for a blank recipient.
        Assert.Contains("14/12/2026 alle 11:00 (ora italiana)", SecurityMailComposer.Compose(SecurityMailComposer.PasswordChangedKind, "user@example.org", monday, "support@example.org")!.Body);
        Assert.Contains("definitivamente il 13/01/2027", SecurityMailComposer.Compose(SecurityMailComposer.DeletionRequestedKind, "user@example.org", monday, "support@example.org")!.Body);
        Assert.Null(SecurityMailComposer.Compose(SecurityMailComposer.PasswordChangedKind, " ", monday, "support@example.org"));

        // A pack of 100 credits bought on a Monday, started at once: 20 analyses, the unused ones refunded, 14 days and a working day to withdraw.
        var pack = PurchaseMailComposer.ToUser(legal, "user@example.org", "it", new PurchaseSummary(PurchaseMailComposer.KindPack, 2500, "eur",
            "", "", "", null, null, 100, null, "2026-10-01", monday), terms);
        Assert.Contains("Un pacchetto di 20 analisi", pack.Body);
        Assert.Contains("Importo addebitato oggi: 25,00 EUR", pack.Body);
        Assert.Contains("analisi del pacchetto non ancora utilizzate", pack.Body);
        Assert.Contains("fino al 29/12/2026 compreso", pack.Body);
        Assert.Equal(TermsDocument.FileName(true), Assert.Single(pack.Attachments!).FileName);

        // A registration confirmed on a Friday: the 14 days end on Friday 25, the working day of margin is Monday 28.
        var contract = ContractMailComposer.ToUser(legal, "user@example.org", "en-GB", null, monday.AddDays(-3), terms);
        Assert.Contains("up to and including 28/12/2026", contract.Body);
        Assert.Equal(TermsDocument.FileName(false), Assert.Single(contract.Attachments!).FileName);

        // The withdrawal statement: the cleaned name in its place, or without a name its part left out.
        const string statement = "Io, {{nome}}, recedo dal contratto di registrazione.";
        Assert.Equal("Io, Mario Rossi, recedo dal contratto di registrazione.", WithdrawalMailComposer.FillTemplate(statement, " Mario \t Rossi "));
        Assert.Equal("Io, recedo dal contratto di registrazione.", WithdrawalMailComposer.FillTemplate(statement, " "));
    }
}
