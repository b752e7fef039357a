namespace MelraNo.Data;

/// <summary>Change-event seam.</summary>
public partial interface IFileChangeSource : IDisposable
{
}
