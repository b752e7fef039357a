namespace MelraNo.Data;

/// <summary>
/// The per-account store: the shared <see cref="PokerDatabase"/> is switched to
/// <c>&lt;data&gt;/accounts/&lt;userId&gt;/melrano.db</c> on sign-in and to an empty in-memory
/// database on sign-out, so one account never sees another's hands.
/// </summary>
public sealed class AccountStore
{
    public const string FileName = "melrano.db";
    private readonly PokerDatabase _db;
    private readonly string _dataDirectory;

    public AccountStore(PokerDatabase db, string dataDirectory)
    {
        _db = db;
        _dataDirectory = dataDirectory;
    }

    public string? UserId { get; private set; }

    /// <summary>Raised after every switch, so the services reading the store start over.</summary>
    public event Action? Switched;

    public static string PathFor(string dataDirectory, string userId) =>
        Path.Combine(dataDirectory, "accounts", userId, FileName);

    public void SignIn(string userId)
    {
        if (UserId == userId) return;
        var path = PathFor(_dataDirectory, userId);
        Directory.CreateDirectory(Path.GetDirectoryName(path)!);
        _db.SwitchTo(path);
        UserId = userId;
        Switched?.Invoke();
    }

    public void SignOut()
    {
        if (UserId is null) return;
        _db.SwitchToInMemory();
        UserId = null;
        Switched?.Invoke();
    }
}
