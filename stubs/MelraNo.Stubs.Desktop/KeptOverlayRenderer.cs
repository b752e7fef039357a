// Stand-in for the WPF HUD renderer (004 WpfOverlayRenderer), which cannot run on this machine:
// it keeps the views OverlayManager gives it so a page can show them.
using MelraNo.Core.Overlay;

namespace MelraNo.Stubs.Desktop;

/// <summary>The current view and visibility of each table window's HUD; <see cref="Changed"/> after every change.</summary>
public sealed class KeptOverlayRenderer : IOverlayRenderer
{
    private readonly object _lock = new();
    private readonly Dictionary<nint, Kept> _views = new();

    public sealed record Kept(OverlayView View, bool Visible);

    public event Action? Changed;

    /// <summary>No owner window to refuse here: never raised.</summary>
    public event Action<nint>? OwnershipRefused { add { } remove { } }

    public IReadOnlyList<Kept> Views
    {
        get { lock (_lock) return [.. _views.Values]; }
    }

    // As the WPF renderer: a repeated Create is an Update, and calls for unknown handles are ignored.
    public void Create(OverlayView view) => Change(() =>
        _views[view.Handle] = _views.TryGetValue(view.Handle, out var k) ? k with { View = view } : new Kept(view, true));

    public void Update(OverlayView view) => Change(() =>
    {
        if (_views.TryGetValue(view.Handle, out var k)) _views[view.Handle] = k with { View = view };
    });

    public void Destroy(nint handle) => Change(() => _views.Remove(handle));

    public void SetVisible(nint handle, bool visible) => Change(() =>
    {
        if (_views.TryGetValue(handle, out var k)) _views[handle] = k with { Visible = visible };
    });

    public void Dispose() => Change(_views.Clear);

    private void Change(Action change)
    {
        lock (_lock) change();
        Changed?.Invoke();
    }
}
