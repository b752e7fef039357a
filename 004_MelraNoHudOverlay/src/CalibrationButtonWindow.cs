using System;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Interop;
using MelraNo.Core.Overlay;

namespace MelraNo.Hud.Overlay;

/// <summary>
/// The small button above a table's overlay that switches calibration on and off. It is a window
/// of its own because the overlay is click-through outside calibration.
/// </summary>
internal sealed class CalibrationButtonWindow : Window
{
    private readonly CalibrationModeState _mode;
    private readonly Func<HudTexts> _texts;
    private readonly Button _button = new() { FontSize = 11, Focusable = false };

    public CalibrationButtonWindow(CalibrationModeState mode, Func<HudTexts> texts)
    {
        _mode = mode;
        _texts = texts;
        WindowStyle = WindowStyle.None;
        ShowInTaskbar = false;
        ShowActivated = false;
        ResizeMode = ResizeMode.NoResize;
        WindowStartupLocation = WindowStartupLocation.Manual;
        Content = _button;
        _button.Click += (_, _) => _mode.Set(!_mode.IsActive);
        _mode.Changed += RefreshLabel;
        RefreshLabel();
    }

    /// <summary>The overlay window this button belongs to, so it stays above it and goes with it.</summary>
    public nint OwnerHandle
    {
        set => new WindowInteropHelper(this).Owner = value;
    }

    public void RefreshLabel()
    {
        HudTexts texts = _texts();
        _button.Content = _mode.IsActive ? texts.ExitCalibration : texts.Calibrate;
    }

    /// <summary>Places the button at physical pixels of the screen.</summary>
    public void Place(int x, int y, int w, int h) =>
        Win32WindowStyles.SetBoundsPx(new WindowInteropHelper(this).EnsureHandle(), x, y, w, h);

    protected override void OnSourceInitialized(EventArgs e)
    {
        base.OnSourceInitialized(e);
        Win32WindowStyles.MakeOverlayWindow(new WindowInteropHelper(this).Handle);
    }

    protected override void OnClosed(EventArgs e)
    {
        _mode.Changed -= RefreshLabel;
        base.OnClosed(e);
    }
}
