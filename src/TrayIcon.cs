/*
 * Shows a notification-area icon that opens the graph on left click and the app menu on right
 * click. On each core tick it rewrites its tooltip with the selection label and the current down
 * and up rates. Dispose unsubscribes from the tick and hides the icon before disposing it.
 */
using System;
using System.Windows.Forms;
using System.Drawing;
using System.Windows;
using WelbeZo.Core;

namespace WelbeZo;

/// <summary>
/// WPF nemá nativní NotifyIcon.
/// WinForms tady slouží pouze jako extern (neviditelný) obal; UI zůstává WPF.
/// </summary>
internal sealed class TrayIcon : IDisposable
{
    private readonly AppCore _core;
    private readonly NotifyIcon _icon;

    public TrayIcon(AppCore core)
    {
        _core = core;
        _icon = new NotifyIcon { Icon = LoadIcon(), Text = "TrafficBar", Visible = true };
        _icon.MouseUp += (_, e) =>
        {
            if (e.Button == MouseButtons.Left) _core.ShowGraph();
            else if (e.Button == MouseButtons.Right) _core.Menu.Show();
        };
        core.Ticked += UpdateText;
    }

    private void UpdateText()
    {
        bool cs = Strings.Czech;
        var text = "TrafficBar – " + _core.SelectionLabel() + "\n↓ " + Units.Rate(_core.Current.Down, _core.Settings.Units, cs)
            + "  ↑ " + Units.Rate(_core.Current.Up, _core.Settings.Units, cs);
        // Text beyond 63 characters is cut off, so the upload rate at the end is the first part
        // lost.
        _icon.Text = text.Length <= 63 ? text : text.Substring(0, 63);
    }

    private static Icon LoadIcon()
    {
        using var stream = System.Windows.Application.GetResourceStream(new Uri("pack://application:,,,/Assets/ikona.ico")).Stream;
        // The system small-icon size is requested so the matching frame of the icon is used.
        return new Icon(stream, SystemInformation.SmallIconSize);
    }

    public void Dispose()
    {
        _core.Ticked -= UpdateText;
        _icon.Visible = false;
        _icon.Dispose();
    }
}
