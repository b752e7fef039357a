/*
 * Wraps the user32 calls that overlay windows need: setting extended styles, setting the owner and
 * placing windows in physical pixels. Each read or write of a window long goes to the 64-bit or
 * the 32-bit entry point depending on pointer size.
 */
using System.Runtime.InteropServices;

namespace MelraNo.Hud.Overlay;

/// <summary>The user32 window styles and placement the overlay windows need.</summary>
internal static class Win32WindowStyles
{
    private const int GWL_EXSTYLE = -20;
    /// <summary>
    /// On a top-level window this index sets the owner, not a parent.
    /// </summary>
    private const int GWLP_HWNDPARENT = -8;
    private const uint GW_OWNER = 4;
    private const long WS_EX_TRANSPARENT = 0x20;
    private const long WS_EX_TOOLWINDOW = 0x80;
    private const long WS_EX_NOACTIVATE = 0x08000000;
    private const uint SWP_NOZORDER = 0x0004;
    private const uint SWP_NOACTIVATE = 0x0010;

    /// <summary>No taskbar button or Alt+Tab entry, and never takes focus from the table.</summary>
    public static void MakeOverlayWindow(nint hwnd) =>
        SetExStyle(hwnd, GetExStyle(hwnd) | WS_EX_TOOLWINDOW | WS_EX_NOACTIVATE);

    /// <summary>With click-through on, mouse input goes to the window below.</summary>
    public static void SetClickThrough(nint hwnd, bool clickThrough)
    {
        long style = GetExStyle(hwnd);
        // Read-modify-write that flips only the transparent bit and keeps every other extended
        // style.
        SetExStyle(hwnd, clickThrough ? style | WS_EX_TRANSPARENT : style & ~WS_EX_TRANSPARENT);
    }

    /// <summary>Makes <paramref name="owner"/> the owner of <paramref name="hwnd"/>; false when Windows refused it.</summary>
    public static bool SetOwner(nint hwnd, nint owner)
    {
        SetLong(hwnd, GWLP_HWNDPARENT, owner);
        // Success is judged by reading the owner back, not by the setter's return value.
        return GetWindow(hwnd, GW_OWNER) == owner;
    }

    public static void SetBoundsPx(nint hwnd, int left, int top, int width, int height) =>
        SetWindowPos(hwnd, 0, left, top, width, height, SWP_NOZORDER | SWP_NOACTIVATE);

    private static long GetExStyle(nint hwnd) =>
        nint.Size == 8 ? GetWindowLongPtr64(hwnd, GWL_EXSTYLE) : GetWindowLong32(hwnd, GWL_EXSTYLE);

    private static void SetExStyle(nint hwnd, long style) => SetLong(hwnd, GWL_EXSTYLE, (nint)style);

    private static void SetLong(nint hwnd, int index, nint value)
    {
        if (nint.Size == 8) SetWindowLongPtr64(hwnd, index, value);
        else SetWindowLong32(hwnd, index, (int)value);
    }

    [DllImport("user32.dll", EntryPoint = "GetWindowLongPtrW")]
    private static extern nint GetWindowLongPtr64(nint hwnd, int index);

    [DllImport("user32.dll", EntryPoint = "GetWindowLongW")]
    private static extern int GetWindowLong32(nint hwnd, int index);

    [DllImport("user32.dll", EntryPoint = "SetWindowLongPtrW")]
    private static extern nint SetWindowLongPtr64(nint hwnd, int index, nint value);

    [DllImport("user32.dll", EntryPoint = "SetWindowLongW")]
    private static extern int SetWindowLong32(nint hwnd, int index, int value);

    [DllImport("user32.dll")]
    private static extern nint GetWindow(nint hwnd, uint cmd);

    [DllImport("user32.dll")]
    [return: MarshalAs(UnmanagedType.Bool)]
    private static extern bool SetWindowPos(nint hwnd, nint insertAfter, int x, int y, int cx, int cy, uint flags);
}
