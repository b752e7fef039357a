using System;
using System.Windows.Threading;

namespace MelraNo.Hud.Overlay;

/// <summary>
/// Calibration on or off, shared by every overlay of the renderer; <see cref="Changed"/> is raised
/// on the UI dispatcher, whichever thread switches it.
/// </summary>
internal sealed class CalibrationModeState
{
    private readonly Dispatcher _dispatcher;

    public CalibrationModeState(Dispatcher dispatcher) => _dispatcher = dispatcher;

    public bool IsActive { get; private set; }

    public event Action? Changed;

    public void Set(bool active)
    {
        if (!_dispatcher.CheckAccess())
        {
            _dispatcher.Invoke(() => Set(active));
            return;
        }
        if (IsActive == active)
            return;
        IsActive = active;
        Changed?.Invoke();
    }
}
