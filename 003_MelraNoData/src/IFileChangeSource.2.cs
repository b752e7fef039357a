namespace MelraNo.Data;

/// <summary>Change-event seam.</summary>
public interface IFileChangeSource : IDisposable
{
    /// <summary>
    /// Raised with a string for each change once Start has been called.
    /// </summary>
    event Action<string> Changed;
    void Start();
}
