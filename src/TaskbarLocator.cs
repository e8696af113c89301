/*
 * Finds the primary taskbar and every secondary taskbar window. It describes each one with its
 * rectangle, its monitor's bounds, device name and DPI, and the left edge of its notification
 * area. FindAll returns the primary first, then the secondaries in enumeration order, and skips
 * any whose rectangle or monitor cannot be read. Find picks a taskbar by device name, falling back
 * to the primary and then to the first one found. The tray edge comes from the tray child window
 * when the primary has one, and otherwise from a UI Automation scan that is cached per handle for
 * ten seconds.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.InteropServices;
using System.Windows.Automation;

namespace WelbeZo;

internal sealed record TaskbarPlacement(nint Handle, Native.RECT Taskbar, Native.RECT Monitor,
    string Device, bool IsPrimary, int TrayLeft, uint Dpi)
{
    /// <summary>
    /// A square bar, or one taller than it is wide, counts as vertical.
    /// </summary>
    public bool Horizontal => Taskbar.Width > Taskbar.Height;
    public bool Visible
    {
        get
        {
            int top = Math.Max(Taskbar.Top, Monitor.Top), bottom = Math.Min(Taskbar.Bottom, Monitor.Bottom);
            int left = Math.Max(Taskbar.Left, Monitor.Left), right = Math.Min(Taskbar.Right, Monitor.Right);
            // The bar counts as visible when at least 60% of its thickness lies on its monitor.
            // For example, a 48 px bottom bar slid down until only 20 px remain gives 20 < 28.8,
            // so it is hidden.
            return Horizontal ? bottom - top >= Taskbar.Height * 0.6 : right - left >= Taskbar.Width * 0.6;
        }
    }
}

internal static class TaskbarLocator
{
    public static List<TaskbarPlacement> FindAll()
    {
        var result = new List<TaskbarPlacement>();
        var primary = Native.FindWindow("Shell_TrayWnd", null);
        if (primary != IntPtr.Zero && Describe(primary, true) is { } p) result.Add(p);
        nint secondary = IntPtr.Zero;
        // FindWindowEx searches after the previous hit, so each pass yields the next secondary
        // taskbar until it returns zero.
        while ((secondary = Native.FindWindowEx(IntPtr.Zero, secondary, "Shell_SecondaryTrayWnd", null)) != IntPtr.Zero)
            if (Describe(secondary, false) is { } s) result.Add(s);
        return result;
    }

    public static TaskbarPlacement? Find(string? device)
    {
        var all = FindAll();
        // A null device skips the name match and goes straight to the primary. The result is null
        // only when no taskbar was found at all.
        return all.FirstOrDefault(t => device != null
                   && string.Equals(t.Device, device, StringComparison.OrdinalIgnoreCase))
               ?? all.FirstOrDefault(t => t.IsPrimary) ?? all.FirstOrDefault();
    }

    private static TaskbarPlacement? Describe(nint hwnd, bool primary)
    {
        if (!Native.GetWindowRect(hwnd, out var rect)) return null;
        var monitor = Native.MonitorFromWindow(hwnd, Native.MONITOR_DEFAULTTONEAREST);
        if (Native.Monitor(monitor) is not { } mi) return null;
        int tray = primary ? PrimaryTrayLeft(hwnd, rect) : SecondaryTrayLeft(hwnd, rect);
        return new(hwnd, rect, mi.rcMonitor, mi.szDevice, primary, tray, Native.DpiOf(monitor));
    }

    private static int PrimaryTrayLeft(nint taskbar, Native.RECT rect)
    {
        var tray = Native.FindWindowEx(taskbar, IntPtr.Zero, "TrayNotifyWnd", null);
        // The child window's edge is used only when it has width and lies right of the taskbar's
        // left edge; otherwise UI Automation is asked.
        if (tray != IntPtr.Zero && Native.GetWindowRect(tray, out var r) && r.Width > 0 && r.Left > rect.Left)
            return r.Left;
        return UiaTrayLeft(taskbar, rect);
    }

    private static int SecondaryTrayLeft(nint taskbar, Native.RECT rect) => UiaTrayLeft(taskbar, rect);

    /// <summary>
    /// Entries are only overwritten on refresh and are never removed.
    /// </summary>
    private static readonly Dictionary<nint, (int Left, DateTime SeenUtc)> TrayCache = new();

    private static int UiaTrayLeft(nint taskbar, Native.RECT rect)
    {
        // Cache: enumerating UIAutomation descendants is expensive and the tray
        // region barely moves between polls, so the value is reused for 10 s.
        if (TrayCache.TryGetValue(taskbar, out var cached)
            && DateTime.UtcNow - cached.SeenUtc < TimeSpan.FromSeconds(10))
            return cached.Left;

        // When UIA gives nothing, the estimate is the last eighth of the bar. For a bar from 0 to
        // 1920 that is 1920 - 240 = 1680.
        int fallback = rect.Right - rect.Width / 8;
        try
        {
            var root = AutomationElement.FromHandle(taskbar);
            var all = root.FindAll(TreeScope.Descendants, Condition.TrueCondition);
            int left = int.MaxValue;
            foreach (AutomationElement e in all)
            {
                // Only elements whose class name starts with SystemTray. count; a null class name
                // becomes empty and is skipped.
                if (!(e.Current.ClassName ?? "").StartsWith("SystemTray.", StringComparison.Ordinal))
                    continue;
                var r = e.Current.BoundingRectangle;
                if (!r.IsEmpty && r.Width > 0) left = Math.Min(left, (int)r.Left);
            }
            // A scan that found nothing, or an edge at or left of the bar's own left edge, keeps
            // the estimate.
            if (left != int.MaxValue && left > rect.Left) fallback = left;
        }
        catch (Exception ex) when (ex is ElementNotAvailableException or InvalidOperationException or COMException)
        {
            // Explorer does not always answer UIA queries — keep the estimated value.
        }

        // Scanned and estimated values are both cached, so a failing scan is not retried for ten
        // seconds.
        TrayCache[taskbar] = (fallback, DateTime.UtcNow);
        return fallback;
    }
}
