using System.Runtime.InteropServices;

namespace MelraNo.Hud.Overlay;

/// <summary>The DPI a window is shown at, for the pixel ⇄ DIP conversions.</summary>
internal static class Win32Dpi
{
    /// <summary>The window's DPI; the system DPI while the window has no handle yet.</summary>
    public static int GetDpi(nint hwnd) => (int)(hwnd != 0 ? GetDpiForWindow(hwnd) : GetDpiForSystem());

    [DllImport("user32.dll")]
    private static extern uint GetDpiForWindow(nint hwnd);

    [DllImport("user32.dll")]
    private static extern uint GetDpiForSystem();
}
