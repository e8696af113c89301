using System;
using System.Runtime.InteropServices;

namespace WelbeZo;

/// <summary>
/// Volání Win32 pro hledání hlavního panelu, jeho monitoru a DPI a pro okno proužku, které
/// nebere fokus. Souřadnice jsou ve fyzických pixelech.
/// </summary>
internal static class Native
{
    public const uint MONITOR_DEFAULTTONEAREST = 2;

    private const int GWL_EXSTYLE = -20;
    private const int WS_EX_TOOLWINDOW = 0x80;
    private const int WS_EX_NOACTIVATE = 0x08000000;
    private const uint SWP_NOACTIVATE = 0x10;
    private static readonly nint HWND_TOPMOST = -1;

    [StructLayout(LayoutKind.Sequential)]
    public struct RECT
    {
        public int Left, Top, Right, Bottom;
        public int Width => Right - Left;
        public int Height => Bottom - Top;
    }

    [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
    public struct MONITORINFOEX
    {
        public int cbSize;
        public RECT rcMonitor;
        public RECT rcWork;
        public uint dwFlags;
        [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 32)] public string szDevice;
    }

    [DllImport("user32.dll")]
    [return: MarshalAs(UnmanagedType.Bool)]
    public static extern bool GetWindowRect(nint hwnd, out RECT rect);

    [DllImport("user32.dll", CharSet = CharSet.Unicode)]
    public static extern nint FindWindow(string className, string? windowName);

    [DllImport("user32.dll", CharSet = CharSet.Unicode)]
    public static extern nint FindWindowEx(nint parent, nint childAfter, string className, string? windowName);

    [DllImport("user32.dll")]
    public static extern nint MonitorFromWindow(nint hwnd, uint flags);

    [DllImport("user32.dll")]
    [return: MarshalAs(UnmanagedType.Bool)]
    public static extern bool SetForegroundWindow(nint hwnd);

    [DllImport("user32.dll", CharSet = CharSet.Unicode)]
    [return: MarshalAs(UnmanagedType.Bool)]
    private static extern bool GetMonitorInfo(nint monitor, ref MONITORINFOEX info);

    /// <summary>Windows 8.1 a novější; starší systém hlásí výchozích 96 DPI.</summary>
    [DllImport("shcore.dll")]
    private static extern int GetDpiForMonitor(nint monitor, int dpiType, out uint dpiX, out uint dpiY);

    [DllImport("user32.dll")]
    private static extern int GetWindowLong(nint hwnd, int index);

    [DllImport("user32.dll")]
    private static extern int SetWindowLong(nint hwnd, int index, int value);

    [DllImport("user32.dll")]
    [return: MarshalAs(UnmanagedType.Bool)]
    private static extern bool SetWindowPos(nint hwnd, nint after, int x, int y, int cx, int cy, uint flags);

    /// <summary>Údaje monitoru (rozměry, jméno zařízení), nebo null, když je Windows nevydá.</summary>
    public static MONITORINFOEX? Monitor(nint monitor)
    {
        var info = new MONITORINFOEX { cbSize = Marshal.SizeOf<MONITORINFOEX>() };
        return GetMonitorInfo(monitor, ref info) ? info : null;
    }

    /// <summary>Efektivní DPI monitoru (MDT_EFFECTIVE_DPI).</summary>
    public static uint DpiOf(nint monitor)
    {
        try { return GetDpiForMonitor(monitor, 0, out uint x, out _) == 0 && x > 0 ? x : 96; }
        catch (Exception e) when (e is DllNotFoundException or EntryPointNotFoundException) { return 96; }
    }

    /// <summary>Okno bez tlačítka na panelu a bez Alt+Tab, které kliknutím nebere fokus.</summary>
    public static void MakeToolWindow(nint hwnd)
        => SetWindowLong(hwnd, GWL_EXSTYLE, GetWindowLong(hwnd, GWL_EXSTYLE) | WS_EX_TOOLWINDOW | WS_EX_NOACTIVATE);

    /// <summary>Umístí okno nad ostatní (i nad hlavní panel) ve fyzických pixelech, bez aktivace.</summary>
    public static void PlaceTopmost(nint hwnd, int x, int y, int width, int height)
        => SetWindowPos(hwnd, HWND_TOPMOST, x, y, width, height, SWP_NOACTIVATE);
}
