// Stand-in for the WPF HUD renderer (004 WpfOverlayRenderer), which cannot run on this machine: nothing is drawn,
// and the seat boxes dragged in calibration are described in a small JSON file.
using System.Text.Json;
using MelraNo.Core.Overlay;

namespace MelraNo.Stubs.Desktop;

/// <summary>
/// Keeps the last view of each table window and raises <see cref="SeatDragged"/> for the drags of a polled JSON file,
/// each box centre in pixels of its window: <c>[{"handle":1,"anchor":3,"x":120,"y":350}]</c>. Each change of the
/// file after <see cref="Start"/> is raised once; a drag for a window with no view, or for an anchor its ring has not, is dropped.
/// </summary>
public sealed class KeptOverlayRenderer : IOverlayRenderer
{
    private static readonly JsonSerializerOptions Json = new() { PropertyNameCaseInsensitive = true };
    private readonly Dictionary<nint, OverlayView> _views = new();
    private readonly CancellationTokenSource _stop = new();
    private string? _last;

    public event Action<SeatDragCommand>? SeatDragged;

    /// <summary>No owner window to refuse here: never raised.</summary>
    public event Action<nint>? OwnershipRefused { add { } remove { } }

    // As the WPF renderer: a repeated Create is an Update, and calls for unknown handles are ignored.
    public void Create(OverlayView view) => _views[view.Handle] = view;

    public void Update(OverlayView view)
    {
        if (_views.ContainsKey(view.Handle)) _views[view.Handle] = view;
    }

    public void Destroy(nint handle) => _views.Remove(handle);

    public void SetVisible(nint handle, bool visible) { }

    /// <summary>Polls the drags file every second; each drag is raised through <paramref name="post"/>, as the windows are fed.</summary>
    public void Start(string path, Action<Action> post)
    {
        _last = Read(path);
        _ = Task.Run(async () =>
        {
            using var timer = new PeriodicTimer(TimeSpan.FromSeconds(1));
            while (await timer.WaitForNextTickAsync(_stop.Token).ConfigureAwait(false))
            {
                var text = Read(path);
                if (text is null || text == _last) continue;
                List<Drag>? drags;
                try { drags = JsonSerializer.Deserialize<List<Drag>>(text, Json); }
                catch (JsonException) { continue; } // caught half-written: read again at the next poll
                _last = text;
                post(() =>
                {
                    foreach (var d in drags ?? [])
                        if (_views.TryGetValue((nint)d.Handle, out var v) && d.Anchor >= 0 && d.Anchor < v.RingSize)
                            SeatDragged?.Invoke(new SeatDragCommand(v.Table, v.RingSize, d.Anchor, d.X, d.Y, v.Bounds));
                });
            }
        });
    }

    private static string? Read(string path)
    {
        try { return File.Exists(path) ? File.ReadAllText(path) : null; }
        catch (IOException) { return null; }
    }

    public void Dispose() => _stop.Cancel();

    private sealed record Drag(long Handle, int Anchor, int X, int Y);
}
