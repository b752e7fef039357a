using MelraNo.Core.Parsing;

namespace MelraNo.Core.Tracking;

/// <summary>
/// Le finestre di tavolo aperte. Per finestra: aperta, spostata, chiusa, coperta, scoperta; per
/// tavolo: comparso (la prima finestra) e sparito (l'ultima chiusa).
/// </summary>
public sealed class LiveTableSet
{
    private readonly Dictionary<nint, TrackedTable> _windows = new();

    public IReadOnlyCollection<TrackedTable> Tables => _windows.Values;

    public event Action<TrackedTable>? TableOpened;
    public event Action<TrackedTable>? TableMoved;
    public event Action<TrackedTable>? TableClosed;
    public event Action<TrackedTable>? TableObscured;
    public event Action<TrackedTable>? TableRevealed;
    public event Action<TableRef>? TableAppeared;
    public event Action<TableRef>? TableGone;
}
