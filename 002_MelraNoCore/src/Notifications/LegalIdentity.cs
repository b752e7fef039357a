namespace MelraNo.Core.Notifications;

/// <summary>
/// The platform owner's identity, for the lines a consumer email — or the unsubscribe page —
/// must carry. Built once from the owner facts and shared by every surface
/// rather than divergently hardcoded.
/// </summary>
public sealed record LegalIdentity(string Name, string Address, string TaxId, string PrivacyEmail, string Phone)
{
    /// <summary>
    /// All five facts. The server refuses to send the consumer corpus without it — an Italian
    /// commercial message without a valid identity and an opt-out contact is unlawful.
    /// </summary>
    public bool IsComplete =>
        !string.IsNullOrWhiteSpace(Name)
        && !string.IsNullOrWhiteSpace(Address)
        && !string.IsNullOrWhiteSpace(TaxId)
        && !string.IsNullOrWhiteSpace(PrivacyEmail)
        && !string.IsNullOrWhiteSpace(Phone);

    /// <summary>Nothing supplied. The admin runtime-settings surface shows it as blank, not as an error.</summary>
    public static LegalIdentity Empty { get; } = new("", "", "", "", "");
}
