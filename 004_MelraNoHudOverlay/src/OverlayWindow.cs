/*
 * Draws a transparent, borderless overlay over one table window and turns each seat of an
 * OverlayView into a small text box centered on that seat's anchor area. Views passed to Update
 * are stored and only applied once the native handle exists, which happens in OnSourceInitialized;
 * Apply then sizes the window in pixels, places the companion button window and rebuilds the
 * boxes. The shared CalibrationModeState drives click-through and, on every change, a re-render
 * that makes boxes draggable while calibration is active. Dropping a dragged box raises
 * SeatDragged with its new center converted back to pixels.
 */
using System;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Documents;
using System.Windows.Input;
using System.Windows.Interop;
using System.Windows.Media;
using MelraNo.Core.Overlay;
using MelraNo.Core.Players;
using MelraNo.Core.Tracking;

namespace MelraNo.Hud.Overlay;

internal sealed class OverlayWindow : Window
{
    /// <summary>
    /// Button size and top margin are in DIPs; PlaceButton scales them to pixels with the window's
    /// current DPI.
    /// </summary>
    private const double ButtonWidth = 104;
    private const double ButtonHeight = 24;
    private const double ButtonTop = 6;

    // Frozen brushes can be shared freely between elements.
    private static SolidColorBrush Frozen(byte r, byte g, byte b, double opacity)
    {
        SolidColorBrush brush = new(Color.FromRgb(r, g, b)) { Opacity = opacity };
        brush.Freeze();
        return brush;
    }

    private static readonly SolidColorBrush GreenBrush = Frozen(0x7D, 0xA8, 0x70, 1.0);
    private static readonly SolidColorBrush RedBrush = Frozen(0xC4, 0x72, 0x72, 1.0);
    private static readonly SolidColorBrush WhiteBrush = Frozen(0xFF, 0xFF, 0xFF, 1.0);
    private static readonly SolidColorBrush GreenDim = Frozen(0x7D, 0xA8, 0x70, DimOpacity);
    private static readonly SolidColorBrush RedDim = Frozen(0xC4, 0x72, 0x72, DimOpacity);
    private static readonly SolidColorBrush WhiteDim = Frozen(0xFF, 0xFF, 0xFF, DimOpacity);
    private readonly CalibrationModeState _mode;
    private readonly CalibrationButtonWindow _buttonWindow;
    private readonly Canvas _canvas = new();
    /// <summary>
    /// Native handle; it stays 0 until OnSourceInitialized, so any pixel placement requested before
    /// that is deferred.
    /// </summary>
    private nint _hwnd;
    private OverlayView? _view;
    /// <summary>
    /// The box being dragged, or null; Render resets it because it throws away every box.
    /// </summary>
    private Border? _dragEl;
    /// <summary>
    /// Pointer position inside the box at press time, so the box keeps that offset under the cursor
    /// instead of jumping its corner to it.
    /// </summary>
    private Point _grabOffset;

    public event Action<SeatDragCommand>? SeatDragged;
    public bool OwnershipRefused { get; private set; }

    /// <summary>
    /// Being a const, it can be used by the static brushes above even though it is declared after
    /// them.
    /// </summary>
    const double DimOpacity = 0.5;

    public OverlayWindow(CalibrationModeState mode, Func<HudTexts> texts)
    {
        _mode = mode;
        WindowStyle = WindowStyle.None;
        AllowsTransparency = true;
        Background = Brushes.Transparent;
        ShowInTaskbar = false;
        ShowActivated = false;
        ResizeMode = ResizeMode.NoResize;
        WindowStartupLocation = WindowStartupLocation.Manual;
        Content = _canvas;
        _buttonWindow = new CalibrationButtonWindow(mode, texts);
        _mode.Changed += OnModeChanged;
    }

    public void RefreshChrome() => _buttonWindow.RefreshLabel();

    public void Update(OverlayView view)
    {
        // The view is stored even before the handle exists so OnSourceInitialized can take its
        // Handle as the owner and apply it then.
        _view = view;
        if (_hwnd != 0)
            Apply(view);
    }

    public void SetVisible(bool visible)
    {
        if (visible)
        {
            Show();
            _buttonWindow.Show();
        }
        else
        {
            Hide();
            _buttonWindow.Hide();
        }
    }

    protected override void OnSourceInitialized(EventArgs e)
    {
        base.OnSourceInitialized(e);
        _hwnd = new WindowInteropHelper(this).Handle;
        Win32WindowStyles.MakeOverlayWindow(_hwnd);
        Win32WindowStyles.SetClickThrough(_hwnd, !_mode.IsActive);

        // With no stored view, or a zero handle, no owner is set; a failed SetOwner is recorded
        // for the renderer to read right after Show.
        nint owner = _view?.Handle ?? 0;
        if (owner != 0 && !Win32WindowStyles.SetOwner(_hwnd, owner))
            OwnershipRefused = true;

        // The button window is owned by this overlay and shown together with it.
        _buttonWindow.OwnerHandle = _hwnd;
        _buttonWindow.Show();

        if (_view is not null)
            Apply(_view);
    }

    protected override void OnClosed(EventArgs e)
    {
        // The mode state is shared by every overlay of the renderer and outlives this window, so
        // the handler must be removed or the closed window keeps reacting.
        _mode.Changed -= OnModeChanged;
        _buttonWindow.Close();
        base.OnClosed(e);
    }

    protected override void OnDpiChanged(DpiScale oldDpi, DpiScale newDpi)
    {
        base.OnDpiChanged(oldDpi, newDpi);
        // Re-applying recomputes the pixel bounds and the button size at the new DPI.
        if (_view is not null)
            Apply(_view);
    }

    private void OnModeChanged()
    {
        if (_hwnd != 0)
            Win32WindowStyles.SetClickThrough(_hwnd, !_mode.IsActive);
        // A full rebuild adds or removes the calibration border, cursor and drag handlers on every
        // box.
        if (_view is not null)
            Render(_view);
    }

    private void Apply(OverlayView view)
    {
        WindowRect size = view.Bounds;
        Win32WindowStyles.SetBoundsPx(_hwnd, size.Left, size.Top, size.Width, size.Height);
        PlaceButton(size.Left, size.Top, size.Width);
        Render(view);
    }

    private void PlaceButton(int tableLeft, int tableTop, int tableWidth)
    {
        int dpi = Win32Dpi.GetDpi(_hwnd);
        int w = DipMath.ToPx(ButtonWidth, dpi);
        int h = DipMath.ToPx(ButtonHeight, dpi);
        // Centers the button over the table; e.g. an 800-pixel table and a 150-pixel button give x
        // = left + 325, and a table narrower than the button keeps it at the left edge instead of
        // a negative offset.
        int x = tableLeft + Math.Max(0, (tableWidth - w) / 2);
        int y = tableTop + DipMath.ToPx(ButtonTop, dpi);
        _buttonWindow.Place(x, y, w, h);
    }

    private void Render(OverlayView view)
    {
        _canvas.Children.Clear();
        // Any drag in progress is dropped because its box was just removed.
        _dragEl = null;
        int dpi = Win32Dpi.GetDpi(_hwnd);
        bool calibrating = _mode.IsActive;

        foreach (SeatBox seat in view.Seats)
        {
            OverlayBox b = seat.Box;
            Border el = BuildSeat(seat, calibrating);

            // The box is not in the canvas yet, so it is measured with unlimited space to get its
            // natural size for centering.
            el.Measure(new Size(double.PositiveInfinity, double.PositiveInfinity));
            double boxW = el.DesiredSize.Width;
            double boxH = el.DesiredSize.Height;

            // The box is centered on the seat's anchor box.
            double cx = DipMath.ToDip(b.Left, dpi) + DipMath.ToDip(b.Width, dpi) / 2;
            double cy = DipMath.ToDip(b.Top, dpi) + DipMath.ToDip(b.Height, dpi) / 2;
            Canvas.SetLeft(el, cx - boxW / 2);
            Canvas.SetTop(el, cy - boxH / 2);

            // Boxes only get drag handlers while calibrating; outside it they are display-only.
            if (calibrating)
                AttachDrag(el, seat.AnchorIndex, boxW, boxH);

            _canvas.Children.Add(el);
        }
    }

    private void AttachDrag(Border el, int anchorIndex, double boxW, double boxH)
    {
        el.MouseLeftButtonDown += (_, e) =>
        {
            _dragEl = el;
            _grabOffset = e.GetPosition(el);
            // Capturing keeps MouseMove and MouseLeftButtonUp coming to this box even when the
            // pointer leaves it during a fast drag.
            el.CaptureMouse();
            e.Handled = true;
        };

        el.MouseMove += (_, e) =>
        {
            // Ignores moves that did not start with a press on this box.
            if (!ReferenceEquals(_dragEl, el))
                return;
            Point p = e.GetPosition(_canvas);
            Canvas.SetLeft(el, p.X - _grabOffset.X);
            Canvas.SetTop(el, p.Y - _grabOffset.Y);
        };

        el.MouseLeftButtonUp += (_, e) =>
        {
            if (!ReferenceEquals(_dragEl, el))
                return;
            el.ReleaseMouseCapture();
            _dragEl = null;
            // The reported point is the box center, using the size measured at render time, so it
            // matches the centering done in Render.
            RaiseSeatDragged(
                anchorIndex,
                Canvas.GetLeft(el) + boxW / 2,
                Canvas.GetTop(el) + boxH / 2);
            e.Handled = true;
        };
    }

    private void RaiseSeatDragged(int anchorIndex, double centerXdip, double centerYdip)
    {
        OverlayView? view = _view;
        if (view is null)
            return;

        // Converts the DIP center back to pixels within the overlay; the view's bounds travel
        // along so the receiver can relate it to the table.
        int dpi = Win32Dpi.GetDpi(_hwnd);
        SeatDragged?.Invoke(new SeatDragCommand(
            view.Table,
            view.RingSize,
            anchorIndex,
            DipMath.ToPx(centerXdip, dpi),
            DipMath.ToPx(centerYdip, dpi),
            view.Bounds));
    }

    /// <summary>
    /// Any tone other than Green or Red falls back to white.
    /// </summary>
    private static Brush ToneBrush(StatTone tone, bool dim) => tone switch
    {
        StatTone.Green => dim ? GreenDim : GreenBrush,
        StatTone.Red => dim ? RedDim : RedBrush,
        _ => dim ? WhiteDim : WhiteBrush,
    };

    private static Border BuildSeat(SeatBox seat, bool calibrating)
    {
        Border border = new()
        {
            Background = new SolidColorBrush(Color.FromArgb(0xDD, 0x11, 0x11, 0x11)),
            CornerRadius = new CornerRadius(4),
        };

        border.BorderThickness = new Thickness(calibrating ? 2 : 0);
        // While calibrating, the outline and move cursor mark the box as draggable.
        border.BorderBrush = calibrating ? new SolidColorBrush(Color.FromArgb(0xFF, 0xF2, 0xC4, 0x4C)) : null;
        border.Cursor = calibrating ? Cursors.SizeAll : null;

        border.Child = BuildSeatText(seat);
        return border;
    }

    private static TextBlock BuildSeatText(SeatBox seat)
    {
        TextBlock block = new()
        {
            Foreground = Brushes.White,
            FontSize = 11,
            Margin = new Thickness(5, 3, 5, 3),
            TextWrapping = TextWrapping.NoWrap,
        };

        // A null or empty run list falls back to the seat's plain Text.
        if (seat.Runs is { Count: > 0 })
        {
            foreach (SeatTextRun run in seat.Runs)
                block.Inlines.Add(new Run(run.Text) { Foreground = ToneBrush(run.Tone, run.Dim) });
        }
        else
        {
            block.Text = seat.Text;
        }

        return block;
    }
}
