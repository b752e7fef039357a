/*
 * Keeps one overlay window per table handle, creating, updating, showing, hiding and closing them
 * on request and forwarding every window's seat drags through one SeatDragged event. All windows
 * share a single CalibrationModeState, so switching calibration affects every overlay at once.
 */
using System;
using System.Collections.Generic;
using System.Windows.Threading;
using MelraNo.Core.Overlay;

namespace MelraNo.Hud.Overlay;

// IOverlayRenderer adapter that keeps one overlay window per table; click-through follows the
// shared calibration mode.
public sealed class WpfOverlayRenderer : IOverlayRenderer, IDisposable
{
    private readonly Dictionary<nint, OverlayWindow> _windows = new();
    private readonly CalibrationModeState _calibration;
    private readonly Func<HudTexts> _texts;
    private bool _disposed;

    public WpfOverlayRenderer(Func<HudTexts> texts)
    {
        _texts = texts;
        // The mode state is bound to the dispatcher of the thread constructing the renderer.
        _calibration = new CalibrationModeState(Dispatcher.CurrentDispatcher);
    }

    public void RefreshChrome()
    {
        foreach (OverlayWindow window in _windows.Values)
            window.RefreshChrome();
    }

    public event Action<SeatDragCommand>? SeatDragged;
    public event Action<nint>? OwnershipRefused;

    public void Create(OverlayView view)
    {
        // Creating an already-known handle is treated as an update, so no second window is made.
        if (_windows.ContainsKey(view.Handle))
        {
            Update(view);
            return;
        }

        OverlayWindow window = new(_calibration, _texts);
        window.SeatDragged += OnSeatDragged;
        _windows[view.Handle] = window;
        // Update must come before Show: Show builds the native window, and OnSourceInitialized
        // needs the stored view to set the owner and apply bounds.
        window.Update(view);
        window.Show();

        // The refusal is only known after Show has built the window, so it is checked and reported
        // here.
        if (window.OwnershipRefused)
            OwnershipRefused?.Invoke(view.Handle);
    }

    public void Update(OverlayView view)
    {
        if (_windows.TryGetValue(view.Handle, out OverlayWindow? window))
            window.Update(view);
    }

    public void Destroy(nint handle)
    {
        // Unknown handles are ignored, so destroying twice is harmless.
        if (!_windows.Remove(handle, out OverlayWindow? window))
            return;
        window.SeatDragged -= OnSeatDragged;
        window.Close();
    }

    public void SetVisible(nint handle, bool visible)
    {
        if (_windows.TryGetValue(handle, out OverlayWindow? window))
            window.SetVisible(visible);
    }

    private void OnSeatDragged(SeatDragCommand cmd) => SeatDragged?.Invoke(cmd);

    public void Dispose()
    {
        if (_disposed)
            return;
        _disposed = true;
        foreach (OverlayWindow window in _windows.Values)
            window.Close();
        _windows.Clear();
        // Turning calibration off leaves the shared mode inactive after disposal; repeated Dispose
        // calls return early.
        _calibration.Set(false);
    }
}
