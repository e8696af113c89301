/*
 * Builds the application's context menu and shows it at the mouse pointer. Show reuses one tiny
 * hidden host window as the menu's placement target and hides it again when the menu closes. Build
 * reads the current settings each time it runs, so every checkmark matches the state at the moment
 * the menu opens. Each click routes a settings change or action through the core, and Item and
 * Check wrap a header and an action into a menu item.
 */
using System;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Interop;
using WelbeZo.Core;

namespace WelbeZo
{
    /// Kontextová nabídka aplikace.
    internal sealed class MenuBuilder
    {
        private AppCore _core;
        public MenuBuilder(AppCore core) { _core = core; }

        public void Show()
        {
            // The host window is created on the first call and reused on later ones.
            if (_host == null) _host = CreateHost();
            _host.Show();
            // The window handle only exists once the window has been shown, so this must follow
            // the Show call above.
            Native.SetForegroundWindow(new WindowInteropHelper(_host).Handle);
            // The menu is rebuilt on every Show, so it always reflects the current adapters,
            // settings and update state.
            var menu = Build();
            menu.Placement = System.Windows.Controls.Primitives.PlacementMode.MousePoint;
            menu.PlacementTarget = _host;
            // Only hides the host, which keeps it available for the next Show.
            menu.Closed += (_, _) => _host?.Hide();
            menu.IsOpen = true;
        }

        private Window _host;

        private static Window CreateHost()
        {
            // A 1×1 transparent window placed off-screen at -100,-100, with no taskbar entry, acts
            // as an invisible anchor for the menu.
            return new Window
            {
                WindowStyle = WindowStyle.None, AllowsTransparency = true,
                Background = System.Windows.Media.Brushes.Transparent,
                ShowInTaskbar = false, Width = 1, Height = 1, Left = -100, Top = -100,
                Topmost = true
            };
        }

        public ContextMenu Build()
        {
            // Settings are read once here, so the checked states are fixed when the menu is built.
            var s = _core.Settings;
            var m = new ContextMenu();

            var show = Item(Strings.T("ShowGraph"), _core.ShowGraph);
            show.FontWeight = FontWeights.SemiBold;
            m.Items.Add(show);
            m.Items.Add(Item(Strings.T("SpeedTest"), _core.ShowSpeedTest));

            var adapters = new MenuItem { Header = $"{Strings.T("Adapter")}: {_core.SelectionLabel()}" };
            // The recommended adapter's name is appended only when one exists.
            var auto = _core.Recommended != null ? $"{Strings.T("AdapterAuto")} – {_core.Recommended.Name}" : Strings.T("AdapterAuto");
            adapters.Items.Add(Check(auto, s.AdapterMode == AdapterMode.Auto, () => _core.Change(x => x.AdapterMode = AdapterMode.Auto)));
            // Without a selection, the count falls back to 0.
            adapters.Items.Add(Check(Strings.F("AdapterAllCount", _core.Selection?.PhysicalCount ?? 0),
                s.AdapterMode == AdapterMode.AllPhysical, () => _core.Change(x => x.AdapterMode = AdapterMode.AllPhysical)));
            adapters.Items.Add(new Separator());
            foreach (var a in AdapterSelector.Listable(_core.Adapters))
            {
                // The item is checked only in Specific mode with a case-insensitive id match;
                // clicking it stores both the id and the name.
                var item = Check(_core.AdapterLabel(a),
                    s.AdapterMode == AdapterMode.Specific && string.Equals(s.AdapterId, a.Id, StringComparison.OrdinalIgnoreCase),
                    () => _core.Change(x => { x.AdapterMode = AdapterMode.Specific; x.AdapterId = a.Id; x.AdapterName = a.Name; }));
                item.ToolTip = a.Description;
                adapters.Items.Add(item);
            }
            m.Items.Add(adapters);

            var units = new MenuItem { Header = Strings.T("Units") };
            units.Items.Add(Check(Strings.T("UnitsBytes"), s.Units == UnitMode.Bytes, () => _core.Change(x => x.Units = UnitMode.Bytes)));
            units.Items.Add(Check(Strings.T("UnitsBits"), s.Units == UnitMode.Bits, () => _core.Change(x => x.Units = UnitMode.Bits)));
            m.Items.Add(units);

            var lang = new MenuItem { Header = "Jazyk / Language" };
            lang.Items.Add(Check(Strings.T("LangAuto"), s.Language == "auto", () => SetLanguage("auto")));
            lang.Items.Add(Check("Čeština", s.Language == "cs", () => SetLanguage("cs")));
            lang.Items.Add(Check("English", s.Language == "en", () => SetLanguage("en")));
            m.Items.Add(lang);

            m.Items.Add(new Separator());
            // The toggle reads the value at click time (x) rather than the snapshot s.
            m.Items.Add(Check(Strings.T("ShowStrip"), s.StripVisible, () => _core.Change(x => x.StripVisible = !x.StripVisible)));
            // Shown only when not packaged; the click flips the current enabled state.
            if (!SelfInstall.IsPackaged)
                m.Items.Add(Check(Strings.T("Autostart"), Autostart.IsEnabled(), () => Autostart.Set(!Autostart.IsEnabled())));
            m.Items.Add(Item(Strings.T("Settings"), _core.ShowSettings));
            m.Items.Add(new Separator());

            var upd = _core.Update;
            if (upd != null)
            {
                // Build is clamped to 0 because Version.Build is -1 when undefined, so version 2.3
                // shows as "2.3.0".
                var updItem = Item(Strings.F("UpdateAvailable", $"{upd.Version.Major}.{upd.Version.Minor}.{Math.Max(upd.Version.Build, 0)}"),
                    () => AppCore.OpenUrl(upd.Url));
                updItem.FontWeight = FontWeights.SemiBold;
                m.Items.Add(updItem);
            }
            m.Items.Add(Item(Strings.T("About"), _core.ShowAbout));
            m.Items.Add(Item(Strings.T("Exit"), _core.Exit));
            return m;
        }

        private void SetLanguage(string lang)
        {
            _core.Change(x => x.Language = lang);
            _core.ReopenSettings();   // okno nastavení se otevře znovu v novém jazyce
        }

        private static MenuItem Item(string header, Action click)
        {
            var i = new MenuItem { Header = header };
            i.Click += (_, _) => click();
            return i;
        }

        /// <summary>
        /// Marks the item checkable and sets its initial check state; the click action is what
        /// actually changes the setting.
        /// </summary>
        private static MenuItem Check(string header, bool isChecked, Action click)
        {
            var i = Item(header, click);
            i.IsCheckable = true;
            i.IsChecked = isChecked;
            return i;
        }
    }
}
