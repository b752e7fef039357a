namespace MelraNo.Data;

/// <summary>
/// The session boxes shown on the dashboard: the live tables first (most recent activity
/// first), then the closed sessions kept as history (most recently closed first).
/// </summary>
public sealed class LiveSessionBoard
{
    /// <summary>
    /// Only ever increases, so ids stay unique after removals and a dismissed id is never handed
    /// out again.
    /// </summary>
    private int _seq;
    private readonly List<LiveSessionBox> _closed = new();

    public int ClosedCount => _closed.Count;

    /// <summary>Freezes the last view of a table as a closed session box.</summary>
    public void Close(LiveTableView view, DateTime at)
    {
        // A table with no view yields no box.
        if (view is null)
            return;
        _closed.Add(new LiveSessionBox($"closed:{++_seq}", view, at));
    }

    /// <summary>Removes a closed session box; true when one was removed.</summary>
    public bool RemoveClosed(string id) => _closed.RemoveAll(b => b.Id == id) > 0;

    public IReadOnlyList<LiveSessionBox> Compose(IReadOnlyList<LiveTableView> live)
    {
        var boxes = new List<LiveSessionBox>(live.Count + _closed.Count);
        foreach (var view in live.OrderByDescending(v => v.EndAt))
            boxes.Add(new LiveSessionBox("live:" + view.TableName, view, null));
        // Reversing first makes the stable sort list later-closed boxes first when their ClosedAt
        // times are equal.
        boxes.AddRange(Enumerable.Reverse(_closed).OrderByDescending(b => b.ClosedAt));
        return boxes;
    }
}
