namespace MelraNo.Cloud.Auth;

/// <summary>Storage for the recent-login payload.</summary>
public interface IRecentLoginStorage
{
    /// <summary>
    /// May return null; callers must handle the no-payload case.
    /// </summary>
    string? Load();

    void Save(string payload);
}
