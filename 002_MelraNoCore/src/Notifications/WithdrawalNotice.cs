namespace MelraNo.Core.Notifications;

/// <summary>
/// A customer statement: its kind, when it was concluded, an optional amount
/// and the consumer's name and e-mail.
/// </summary>
public sealed record WithdrawalStatement(
    string  Kind,
    DateTimeOffset ConcludedAt,
    long?   AmountCents,
    string? Currency,
    string  ConsumerName,
    string  ConsumerEmail);

/// <summary>
/// The account-holder notice served on an accepted withdrawal.
/// </summary>
public sealed record WithdrawalNotice(
    string  AccountId,
    string  Kind,
    string  Reference,
    DateTimeOffset ConcludedAt,
    long?   AmountCents,
    string? Currency,
    string  StatementText,
    DateTimeOffset SubmittedAt,
    string  AutomaticEffect,
    string? ReplyTo,
    long?   RefundDueCents);
