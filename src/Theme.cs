/*
 * Supplies the app's light or dark look. Install merges a XAML dictionary and fills the app
 * resources with frozen solid brushes from one of two fixed palettes tinted by the system accent.
 * It re-applies them whenever Windows reports a general, color or visual-style preference change.
 * Attach gives a window its font and resource-bound foreground and background, and registers it by
 * weak reference. Once the window's handle exists, and again after each palette refresh, its frame
 * gets the dark-mode flag and, where supported, the Mica backdrop. ApplyFrame reads the dark flag
 * that ApplyPalette last set.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.InteropServices;
using Microsoft.Win32;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Interop;
using System.Windows.Media;

namespace WelbeZo;

/// <summary>
/// Fluent „Lite": deterministická Light/Dark paleta + WPF Mica, když Windows
/// Backdrop API neblokuje okno.
/// </summary>
internal static class Theme
{
    /// <summary>
    /// Weak references keep this list from holding closed windows alive; dead entries are pruned on
    /// the next preference change.
    /// </summary>
    private static readonly List<WeakReference<Window>> Windows = new();
    private static bool _dark;

    public static string RuntimeName => RuntimeInformation.FrameworkDescription;

    public static void Install(Application app)
    {
        app.Resources.MergedDictionaries.Add(new ResourceDictionary { Source = new Uri(
            "pack://application:,,,/TrafficBar;component/Themes/FluentLite.xaml") });
        ApplyPalette(app);
        // The work is posted to the app dispatcher because the resources and windows belong to the
        // UI thread.
        SystemEvents.UserPreferenceChanged += (_, e) =>
        {
            if (e.Category is UserPreferenceCategory.General or UserPreferenceCategory.Color or UserPreferenceCategory.VisualStyle)
                app.Dispatcher.BeginInvoke(() =>
                {
                    ApplyPalette(app);
                    // ToList takes a snapshot, so dead references can be removed while iterating.
                    foreach (var ws in Windows.ToList())
                        if (ws.TryGetTarget(out var w)) ApplyFrame(w); else Windows.Remove(ws);
                });
        };
    }

    public static void Attach(Window window)
    {
        window.FontFamily = new FontFamily("Segoe UI Variable Text, Segoe UI");
        window.FontSize = 14;
        // Resource references, rather than fixed brushes, let the window pick up the replacement
        // brushes when the palette changes.
        window.SetResourceReference(Control.ForegroundProperty, "TextFillColorPrimaryBrush");
        window.SetResourceReference(Control.BackgroundProperty, "SolidBackgroundFillColorBaseBrush");
        // The frame needs a native handle, which exists only from SourceInitialized on.
        window.SourceInitialized += (_, _) => ApplyFrame(window);
        Windows.Add(new WeakReference<Window>(window));
    }

    private static void ApplyPalette(Application app)
    {
        _dark = IsDark();
        var accent = SystemAccent();
        // The accent fill is the system accent blended halfway toward white in dark mode and 20%
        // toward black in light mode. For example, accent (0,120,212) becomes (127,187,233) in
        // dark mode and (0,96,169) in light mode.
        var colors = _dark ? new Dictionary<string, Color>
        {
            ["TextFillColorPrimaryBrush"] = C("#FFFFFF"), ["TextFillColorSecondaryBrush"] = C("#C5C5C5"),
            ["TextFillColorDisabledBrush"] = C("#787878"),
            ["ControlFillColorDefaultBrush"] = C("#2D2D2D"), ["ControlFillColorSecondaryBrush"] = C("#323232"),
            ["ControlFillColorTertiaryBrush"] = C("#272727"), ["ControlStrokeColorDefaultBrush"] = C("#3A3A3A"),
            ["ControlStrongStrokeColorDefaultBrush"] = C("#9A9A9A"), ["AccentFillColorDefaultBrush"] = Mix(accent, Colors.White, .5),
            ["TextOnAccentFillColorPrimaryBrush"] = C("#000000"), ["DividerStrokeColorDefaultBrush"] = C("#3A3A3A"),
            ["LayerFillColorDefaultBrush"] = C("#4C3A3A3A"), ["SolidBackgroundFillColorBaseBrush"] = C("#202020"),
            ["SubtleFillColorSecondaryBrush"] = C("#0FFFFFFF"), ["NmFlyoutBackgroundBrush"] = C("#2C2C2C"),
            ["NmFlyoutBorderBrush"] = C("#434343")
        } : new Dictionary<string, Color>
        {
            ["TextFillColorPrimaryBrush"] = C("#1B1B1B"), ["TextFillColorSecondaryBrush"] = C("#5D5D5D"),
            ["TextFillColorDisabledBrush"] = C("#A0A0A0"),
            ["ControlFillColorDefaultBrush"] = C("#FBFBFB"), ["ControlFillColorSecondaryBrush"] = C("#F6F6F6"),
            ["ControlFillColorTertiaryBrush"] = C("#F0F0F0"), ["ControlStrokeColorDefaultBrush"] = C("#E0E0E0"),
            ["ControlStrongStrokeColorDefaultBrush"] = C("#8A8A8A"), ["AccentFillColorDefaultBrush"] = Mix(accent, Colors.Black, .2),
            ["TextOnAccentFillColorPrimaryBrush"] = C("#FFFFFF"), ["DividerStrokeColorDefaultBrush"] = C("#E5E5E5"),
            ["LayerFillColorDefaultBrush"] = C("#80FFFFFF"), ["SolidBackgroundFillColorBaseBrush"] = C("#F3F3F3"),
            ["SubtleFillColorSecondaryBrush"] = C("#09000000"), ["NmFlyoutBackgroundBrush"] = C("#F9F9F9"),
            ["NmFlyoutBorderBrush"] = C("#D9D9D9")
        };
        foreach (var pair in colors)
        {
            var brush = new SolidColorBrush(pair.Value);
            // Frozen brushes are read-only and can be shared across threads; each refresh swaps in
            // new brushes instead of editing the old ones.
            brush.Freeze();
            app.Resources[pair.Key] = brush;
        }
    }

    private static bool IsDark()
    {
        // The environment variable overrides the registry when it says dark or light, in any case;
        // any other value falls through to the registry.
        var forced = Environment.GetEnvironmentVariable("WELBEZO_THEME");
        if (string.Equals(forced, "dark", StringComparison.OrdinalIgnoreCase)) return true;
        if (string.Equals(forced, "light", StringComparison.OrdinalIgnoreCase)) return false;
        try
        {
            using var key = Registry.CurrentUser.OpenSubKey(
                @"Software\Microsoft\Windows\CurrentVersion\Themes\Personalize");
            // Dark is chosen only when the value is an int equal to 0; a missing key, another type
            // or a registry error gives light.
            return key?.GetValue("AppsUseLightTheme") is int v && v == 0;
        }
        catch { return false; }
    }

    private static Color SystemAccent()
    {
        try
        {
            using var key = Registry.CurrentUser.OpenSubKey(@"Software\Microsoft\Windows\DWM");
            // Red is read from the lowest byte, then green, then blue, so 0x00D47800 yields
            // (0,120,212).
            if (key?.GetValue("AccentColor") is int v)
                return Color.FromRgb((byte)(v & 0xFF), (byte)((v >> 8) & 0xFF), (byte)((v >> 16) & 0xFF));
        }
        catch { }
        return C("#0078D4");
    }

    private static Color C(string hex) => (Color)ColorConverter.ConvertFromString(hex);
    /// <summary>
    /// Linear blend by t, truncated to byte, where t of 0 returns a and t of 1 returns b.
    /// </summary>
    private static Color Mix(Color a, Color b, double t) => Color.FromRgb(
        (byte)(a.R + (b.R - a.R) * t), (byte)(a.G + (b.G - a.G) * t), (byte)(a.B + (b.B - a.B) * t));

    [StructLayout(LayoutKind.Sequential)]
    private struct Margins { public int Left, Right, Top, Bottom; }

    [DllImport("dwmapi.dll")]
    private static extern int DwmSetWindowAttribute(nint hwnd, int attr, ref int value, int size);
    [DllImport("dwmapi.dll")]
    private static extern int DwmExtendFrameIntoClientArea(nint hwnd, ref Margins margins);

    private const int DWMWA_USE_IMMERSIVE_DARK_MODE = 20;
    private const int DWMWA_SYSTEMBACKDROP_TYPE = 38;
    private const int DWMSBT_MAINWINDOW = 2;

    private static void ApplyFrame(Window w)
    {
        var hwnd = new WindowInteropHelper(w).Handle;
        // Before SourceInitialized there is no handle; the event applies the frame later.
        if (hwnd == IntPtr.Zero) return;
        try
        {
            int dark = _dark ? 1 : 0;
            // The dark-mode attribute is set first and on every build, and its return value is
            // ignored.
            DwmSetWindowAttribute(hwnd, DWMWA_USE_IMMERSIVE_DARK_MODE, ref dark, 4);
            if (Environment.OSVersion.Version.Build < 22621) return; // Win10 nemá Mica: solid Fluent panel
            int mica = DWMSBT_MAINWINDOW;
            // If the backdrop attribute is refused, the window keeps its solid background.
            if (DwmSetWindowAttribute(hwnd, DWMWA_SYSTEMBACKDROP_TYPE, ref mica, 4) != 0) return;
            // Margins of -1 extend the frame over the whole client area so the backdrop can show
            // through.
            var margins = new Margins { Left = -1, Right = -1, Top = -1, Bottom = -1 };
            DwmExtendFrameIntoClientArea(hwnd, ref margins);
            // Both the composition target and the WPF background must be transparent, otherwise
            // the solid fill covers the backdrop.
            if (HwndSource.FromHwnd(hwnd)?.CompositionTarget is { } target)
                target.BackgroundColor = Colors.Transparent;
            w.Background = Brushes.Transparent;
        }
        catch (Exception ex) when (ex is DllNotFoundException or EntryPointNotFoundException) { }
    }
}
