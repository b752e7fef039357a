/*
 * Apply takes a snapshot of the open windows and keeps only those some parser maps to a table.
 * Tracked windows that vanished, or now show a different table, are closed first; then new handles
 * are added and known ones are checked for moves and for cover changes. Per-window events follow
 * handles, while TableAppeared and TableGone follow tables: the first window of a table and the
 * last one closed. _windows and _obscured hold the state between snapshots.
 */
using MelraNo.Core.Parsing;

namespace MelraNo.Core.Tracking;

/// <summary>
/// Le finestre di tavolo aperte. Per finestra: aperta, spostata, chiusa, coperta, scoperta; per
/// tavolo: comparso (la prima finestra) e sparito (l'ultima chiusa).
/// </summary>
public sealed class LiveTableSet
{
    /// <summary>
    /// Keyed by handle; several handles may show the same TableRef, which is why the table events
    /// go through HasWindow.
    /// </summary>
    private readonly Dictionary<nint, TrackedTable> _windows = new();
    /// <summary>
    /// Add and Remove return whether the set changed, so Obscured and Revealed fire only on a
    /// transition.
    /// </summary>
    private readonly HashSet<nint> _obscured = new();
    private readonly IReadOnlyList<IHandHistoryParser> _parsers;

    public LiveTableSet(IEnumerable<IHandHistoryParser> parsers) => _parsers = [.. parsers];

    public IReadOnlyCollection<TrackedTable> Tables => _windows.Values;

    public event Action<TrackedTable>? TableOpened;
    public event Action<TrackedTable>? TableMoved;
    public event Action<TrackedTable>? TableClosed;
    public event Action<TrackedTable>? TableObscured;
    public event Action<TrackedTable>? TableRevealed;
    public event Action<TableRef>? TableAppeared;
    public event Action<TableRef>? TableGone;

    /// <summary>
    /// Applica l'istantanea delle finestre aperte: quelle che nessun parser riconosce come tavolo
    /// sono ignorate, quelle sparite (o passate a un altro tavolo) chiuse.
    /// </summary>
    public void Apply(IReadOnlyList<OpenWindow> windows)
    {
        var seen = new Dictionary<nint, (TrackedTable Table, bool Obscured)>();
        foreach (var w in windows)
            if (Match(w.Info) is { } table) seen[w.Handle] = (new TrackedTable(w.Handle, table, w.Bounds), w.Obscured);

        // Iterates over a copy because Close removes from _windows. Closing before adding means a
        // handle that switched tables raises Closed, maybe Gone, and then Opened again as a new
        // window.
        foreach (var old in _windows.Values.ToList())
            if (!seen.TryGetValue(old.Handle, out var now) || !now.Table.Table.Equals(old.Table)) Close(old);

        foreach (var (handle, (tt, obscured)) in seen)
        {
            if (!_windows.TryGetValue(handle, out var old))
            {
                // Checked before inserting, since afterwards HasWindow would always be true.
                var first = !HasWindow(tt.Table);
                _windows[handle] = tt;
                if (first) TableAppeared?.Invoke(tt.Table);
                TableOpened?.Invoke(tt);
                // A window that is already covered when it first appears raises Opened and then
                // Obscured.
                if (obscured) { _obscured.Add(handle); TableObscured?.Invoke(tt); }
                continue;
            }
            _windows[handle] = tt;
            if (old.Bounds != tt.Bounds) TableMoved?.Invoke(tt);
            // Example: the window is covered in this snapshot and was already in _obscured, so Add
            // returns false and no event fires.
            if (obscured && _obscured.Add(handle)) TableObscured?.Invoke(tt);
            else if (!obscured && _obscured.Remove(handle)) TableRevealed?.Invoke(tt);
        }
    }

    private TableRef? Match(WindowInfo info)
    {
        // Parsers are tried in order and the first match wins.
        foreach (var p in _parsers)
            if (p.MatchTableWindow(info) is { } table) return table;
        return null;
    }

    private void Close(TrackedTable tt)
    {
        _windows.Remove(tt.Handle);
        _obscured.Remove(tt.Handle);
        TableClosed?.Invoke(tt);
        // Checked after the removal, so a table that still has another window is not reported
        // gone.
        if (!HasWindow(tt.Table)) TableGone?.Invoke(tt.Table);
    }

    private bool HasWindow(TableRef table) => _windows.Values.Any(t => t.Table.Equals(table));
}
