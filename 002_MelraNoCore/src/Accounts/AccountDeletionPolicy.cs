namespace MelraNo.Core.Accounts;

/// <summary>Quando i dati di un account di cui si è chiesta la cancellazione vengono eliminati.</summary>
public static class AccountDeletionPolicy
{
    public static readonly TimeSpan GracePeriod = TimeSpan.FromDays(30);

    public static DateTimeOffset PurgeDueAt(DateTimeOffset requestedAt) => requestedAt + GracePeriod;
}
