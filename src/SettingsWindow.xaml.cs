/*
 * Shows the application's settings in a window, filling every control from the core's current
 * settings and writing user edits back through AppCore.Change. The constructor sets the texts,
 * calls Fill and then Wire, so the first filling happens before any handler is attached. The
 * shared _loading flag ties the parts together: Fill sets it so that selections it makes in code
 * are not written back, and Edit sets it so the window does not reload itself after its own
 * change. Changes raised elsewhere arrive through SettingsChanged and repaint the whole window.
 */
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using WelbeZo.Core;
using WinForms = System.Windows.Forms;

namespace WelbeZo
{
    public partial class SettingsWindow : Window
    {
        private readonly AppCore _core;
        /// <summary>
        /// True while Fill is populating controls or while Edit is pushing a change. Selection
        /// handlers return early and OnExternalChange skips the refill while it is set.
        /// </summary>
        private bool _loading; // potlačí zpětné změny z ovládacích prvků

        /// <summary>
        /// InitializeComponent must run before any named control is touched. Fill runs before Wire,
        /// so the first population triggers no handlers.
        /// </summary>
        internal SettingsWindow(AppCore core)
        {
            _core = core;
            InitializeComponent();
            Theme.Attach(this);
            ApplyTexts();
            Fill();
            Wire();

            core.SettingsChanged += OnExternalChange;
            // Removing the handler on close stops the core from holding a reference to the closed
            // window and refilling it.
            Closed += (_, _) => core.SettingsChanged -= OnExternalChange;
        }

        // Když se nastavení změní jinde (např. přes zástupce), překreslí se
        // okno – aby ukazovalo skutečný stav. Nevyvolá se při vlastní změně.
        private void OnExternalChange()
        {
            // Edit sets _loading around the window's own changes, and that flag is what makes this
            // check skip them.
            if (!_loading) Fill();
        }

        /// <summary>
        /// Every label comes from Strings.T. Each colour button joins two keys separated by two
        /// spaces, and the version line is not localized.
        /// </summary>
        private void ApplyTexts()
        {
            Title = Strings.T("SettingsTitle");
            SecAdapter.Text = Strings.T("SecAdapter");
            AdapterHint.Text = Strings.T("SecAdapterHint");
            SecDisplay.Text = Strings.T("SecDisplay");
            UnitsLabel.Text = Strings.T("Units");
            StyleLabel.Text = Strings.T("GraphStyle");
            WidthLabel.Text = Strings.T("GraphWidth");
            MonitorLabel.Text = Strings.T("Monitor");
            SecColors.Text = Strings.T("SecColors");
            PresetsLabel.Text = Strings.T("Presets");
            DownButton.Content = $"{Strings.T("ColorDown")}  {Strings.T("ChangeColor")}";
            UpButton.Content = $"{Strings.T("ColorUp")}  {Strings.T("ChangeColor")}";
            OverlapButton.Content = $"{Strings.T("ColorOverlap")}  {Strings.T("ChangeColor")}";
            OverlapHint.Text = Strings.T("OverlapHint");
            BoldCheck.Content = Strings.T("StripBold");
            SecUsage.Text = Strings.T("SecUsage");
            BillingLabel.Text = Strings.T("BillingDay");
            BillingHint.Text = Strings.T("BillingHint");
            SecGeneral.Text = Strings.T("SecGeneral");
            StripCheck.Content = Strings.T("ShowStrip");
            AutostartCheck.Content = Strings.T("Autostart");
            UpdatesCheck.Content = Strings.T("CheckUpdates");
            ResetButton.Content = Strings.T("Reset");
            CloseButton.Content = Strings.T("Close");
            VersionText.Text = $"TrafficBar {AppCore.VersionText}";
        }

        /// <summary>
        /// Rebuilds every list and selection from _core.Settings. This makes it safe to call again
        /// on outside changes, which is why the preset panel is cleared first.
        /// </summary>
        private void Fill()
        {
            _loading = true;
            var s = _core.Settings;

            // Adaptér
            var adapters = new System.Collections.Generic.List<Choice>
            {
                new(_core.Recommended != null
                        ? $"{Strings.T("AdapterAuto")} – {_core.Recommended.Name}"
                        : Strings.T("AdapterAuto"), "auto"),
                new(Strings.F("AdapterAllCount", _core.Selection?.PhysicalCount ?? 0), "all"),
            };
            // The list order is fixed: index 0 is automatic, index 1 is all physical adapters, and
            // listable adapters follow with their Id as value. The SelectedItem switch below
            // depends on the first two positions.
            foreach (var a in AdapterSelector.Listable(_core.Adapters))
                adapters.Add(new Choice($"{_core.AdapterLabel(a)}  ({a.Description})", a.Id));
            // Vybraný adaptér, který už není v seznamu (vynechaný nebo neaktivní),
            // zůstane zobrazený místo rozbořit výběr.
            if (s.AdapterMode == AdapterMode.Specific
                && adapters.All(c => !Equals(c.Value, s.AdapterId))
                && s.AdapterId != null)
            {
                // The condition requires a non-null AdapterId, so a Specific mode with no id adds
                // no entry.
                adapters.Add(new Choice(s.AdapterName + " – " + Strings.T("AdapterMissing"),
                                        s.AdapterId));
            }
            AdapterBox.ItemsSource = adapters;
            // If Specific mode finds no matching id, the Auto entry is shown instead. Because
            // _loading is set, this display choice is not written back.
            AdapterBox.SelectedItem = s.AdapterMode switch
            {
                AdapterMode.AllPhysical => adapters[1],
                AdapterMode.Specific => adapters.FirstOrDefault(c => Equals(c.Value, s.AdapterId))
                                       ?? adapters[0],
                _ => adapters[0],
            };

            // Jednotky, styl, šířka, monitor
            UnitsBox.ItemsSource = new[]
            {
                new Choice(Strings.T("UnitsBytes"), UnitMode.Bytes),
                new Choice(Strings.T("UnitsBits"), UnitMode.Bits),
            };
            // Any unit other than Bits selects the bytes entry.
            UnitsBox.SelectedIndex = s.Units == UnitMode.Bits ? 1 : 0;

            StyleBox.ItemsSource = new[]
            {
                new Choice(Strings.T("StyleOverlay"), GraphStyle.Overlay),
                new Choice(Strings.T("StyleMirror"), GraphStyle.Mirror),
                new Choice(Strings.T("StyleSide"), GraphStyle.SideBySide),
            };
            // The index is the numeric value of GraphStyle, so the item order must follow the
            // enum's numbering.
            StyleBox.SelectedIndex = (int)s.GraphStyle;

            WidthSlider.Minimum = 30;
            WidthSlider.Maximum = 300;
            // A WPF slider coerces a stored width outside 30–300 into that range. The ValueChanged
            // handler ignores this because _loading is set.
            WidthSlider.Value = s.GraphWidth;
            WidthValue.Text = Strings.F("HistorySeconds", s.GraphWidth);

            // An empty string value stands for the primary monitor. A stored null Monitor is
            // matched as "" below, and the handler maps "" back to null.
            var monitors = new System.Collections.Generic.List<Choice>
            {
                new(Strings.T("MonitorPrimary"), ""),
            };
            var screens = WinForms.Screen.AllScreens;
            for (var i = 0; i < screens.Length; i++)
            {
                var scr = screens[i];
                // Screens are numbered from 1. For example, a second screen at 1920×1080 is
                // labelled with MonitorN for 2 and that size, and its DeviceName is stored as the
                // value.
                var mark = scr.Primary ? $" ({Strings.T("MonitorPrimary").ToLowerInvariant()})" : "";
                monitors.Add(new Choice(
                    $"{Strings.F("MonitorN", i + 1)}{mark} – {scr.Bounds.Width}×{scr.Bounds.Height}",
                    scr.DeviceName));
            }
            MonitorBox.ItemsSource = monitors;
            MonitorBox.SelectedItem = monitors.FirstOrDefault(c => Equals(c.Value, s.Monitor ?? ""))
                                     ?? monitors[0];

            // Barvy
            PresetPanel.Children.Clear();
            // Each preset button shows three 14-pixel swatches for down, up and overlap, followed
            // by its label. A click sets all three colours in one Change call, not through Edit,
            // so _loading stays false during it.
            foreach (var p in AppSettings.Presets)
            {
                var row = new StackPanel { Orientation = Orientation.Horizontal };
                row.Children.Add(new Border { Width = 14, Height = 14, CornerRadius = new CornerRadius(3),
                    Background = GraphPainter.Brush(p.Down), Margin = new Thickness(0, 0, 3, 0) });
                row.Children.Add(new Border { Width = 14, Height = 14, CornerRadius = new CornerRadius(3),
                    Background = GraphPainter.Brush(p.Up), Margin = new Thickness(0, 0, 3, 0) });
                row.Children.Add(new Border { Width = 14, Height = 14, CornerRadius = new CornerRadius(3),
                    Background = GraphPainter.Brush(p.Overlap), Margin = new Thickness(0, 0, 8, 0) });
                row.Children.Add(new TextBlock { Text = Strings.T(p.Key),
                    VerticalAlignment = VerticalAlignment.Center });
                var btn = new Button { Content = row, Margin = new Thickness(0, 0, 8, 8) };
                btn.Click += (_, _) => _core.Change(x =>
                {
                    x.DownColor = p.Down;
                    x.UpColor = p.Up;
                    x.OverlapColor = p.Overlap;
                });
                PresetPanel.Children.Add(btn);
            }
            DownSwatch.Background = GraphPainter.Brush(s.DownColor);
            UpSwatch.Background = GraphPainter.Brush(s.UpColor);
            OverlapSwatch.Background = GraphPainter.Brush(s.OverlapColor);
            BoldCheck.IsChecked = s.StripBold;

            // Využití & fakturace
            BillingBox.ItemsSource = Enumerable.Range(1, 28).ToList();
            // SelectedItem is matched against the boxed int values 1–28. A stored day outside that
            // range selects nothing.
            BillingBox.SelectedItem = s.BillingDay;

            // Obecné
            LanguageBox.ItemsSource = new[]
            {
                new Choice(Strings.T("LangAuto"), "auto"),
                new Choice("Čeština", "cs"),
                new Choice("English", "en"),
            };
            // An unknown or automatic language code selects the automatic entry.
            LanguageBox.SelectedIndex = s.Language switch { "cs" => 1, "en" => 2, _ => 0 };
            StripCheck.IsChecked = s.StripVisible;
            // The autostart check box reflects the system state from Autostart.IsEnabled, not a
            // stored setting.
            AutostartCheck.IsChecked = Autostart.IsEnabled();
            UpdatesCheck.IsChecked = s.CheckUpdates;
            // V MSIX je autostart i kontrola aktualizace systémová – jejich
            // přepínače by lhaly o jiném zdroji pravdy. Skryjí se.
            if (SelfInstall.IsPackaged)
            {
                AutostartCheck.Visibility = Visibility.Collapsed;
                UpdatesCheck.Visibility = Visibility.Collapsed;
            }

            _loading = false;
        }

        /// <summary>
        /// Selection and value handlers check _loading because Fill changes them in code. Check box
        /// Click events are raised only by user interaction, so they need no check.
        /// </summary>
        private void Wire()
        {
            AdapterBox.SelectionChanged += (_, _) =>
            {
                if (_loading) return;
                if (AdapterBox.SelectedItem is not Choice c) return;
                // The value is either "auto", "all" or an adapter Id.
                var v = (string)c.Value;
                Edit(x =>
                {
                    if (v == "auto") x.AdapterMode = AdapterMode.Auto;
                    else if (v == "all") x.AdapterMode = AdapterMode.AllPhysical;
                    else
                    {
                        x.AdapterMode = AdapterMode.Specific;
                        x.AdapterId = v;
                        // If the Id is no longer among the adapters, as with the missing entry,
                        // the previously stored name is kept.
                        x.AdapterName = _core.Adapters.FirstOrDefault(a => a.Id == v)?.Name ?? x.AdapterName;
                    }
                });
            };
            UnitsBox.SelectionChanged += (_, _) =>
            {
                if (_loading) return;
                if (UnitsBox.SelectedItem is Choice c) Edit(x => x.Units = (UnitMode)c.Value);
            };
            StyleBox.SelectionChanged += (_, _) =>
            {
                if (_loading) return;
                if (StyleBox.SelectedItem is Choice c) Edit(x => x.GraphStyle = (GraphStyle)c.Value);
            };
            WidthSlider.ValueChanged += (_, e) =>
            {
                if (_loading) return;
                // The slider value is truncated, so 45.7 becomes 45. The label is updated here
                // because Edit suppresses the refill that would otherwise update it.
                var w = (int)e.NewValue;
                WidthValue.Text = Strings.F("HistorySeconds", w);
                Edit(x => x.GraphWidth = w);
            };
            MonitorBox.SelectionChanged += (_, _) =>
            {
                if (_loading) return;
                if (MonitorBox.SelectedItem is Choice c)
                {
                    Edit(x => x.Monitor = (string)c.Value == "" ? null : (string)c.Value);
                }
            };

            // Colour picks call _core.Change directly after the dialog closes and do not go
            // through Edit.
            DownButton.Click += (_, _) => PickColor(_core.Settings.DownColor, hex => _core.Change(x => x.DownColor = hex));
            UpButton.Click += (_, _) => PickColor(_core.Settings.UpColor, hex => _core.Change(x => x.UpColor = hex));
            OverlapButton.Click += (_, _) => PickColor(_core.Settings.OverlapColor, hex => _core.Change(x => x.OverlapColor = hex));
            BoldCheck.Click += (_, _) => Edit(x => x.StripBold = BoldCheck.IsChecked == true);

            BillingBox.SelectionChanged += (_, _) =>
            {
                if (_loading) return;
                if (BillingBox.SelectedItem is int d) Edit(x => x.BillingDay = d);
            };

            LanguageBox.SelectionChanged += (_, _) =>
            {
                if (_loading) return;
                if (LanguageBox.SelectedItem is not Choice c) return;
                _core.Change(x => x.Language = (string)c.Value);
                // The language is saved first, then the settings window is reopened so all texts
                // appear in the new language.
                _core.ReopenSettings(); // nová řeč je vidět hned
            };
            StripCheck.Click += (_, _) => Edit(x => x.StripVisible = StripCheck.IsChecked == true);
            // This writes the system autostart state directly and does not touch AppSettings.
            AutostartCheck.Click += (_, _) => Autostart.Set(AutostartCheck.IsChecked == true);
            UpdatesCheck.Click += (_, _) => Edit(x => x.CheckUpdates = UpdatesCheck.IsChecked == true);

            ResetButton.Click += (_, _) =>
            {
                // Settings are reset only after the user confirms the dialog.
                if (ConfirmDialog.Ask(this, Strings.T("ResetConfirm"))) _core.ResetSettings();
            };
            CloseButton.Click += (_, _) => Close();
        }

        // Změna z ovládacího prvku promítnutá do jednoho pole nastavení.
        // Celé okno se znovu nenačítá – mazalo by právě probíhající změny.
        private void Edit(System.Action<AppSettings> edit)
        {
            // The finally block clears the flag even when Change throws, so later control events
            // are not ignored.
            _loading = true;
            try { _core.Change(edit); }
            finally { _loading = false; }
        }

        // Systémový výběr barvy; výsledek jde dál jako hex řetězec.
        private void PickColor(string current, System.Action<string> apply)
        {
            // The stored colour is parsed as a WPF colour string, and only R, G and B are passed
            // to the dialog. On cancel nothing is applied. On OK the result is always "#RRGGBB",
            // for example R=255, G=128, B=0 gives "#FF8000".
            var c = (Color)ColorConverter.ConvertFromString(current);
            using var dlg = new WinForms.ColorDialog
            {
                FullOpen = true,
                Color = System.Drawing.Color.FromArgb(c.R, c.G, c.B),
            };
            if (dlg.ShowDialog() != WinForms.DialogResult.OK) return;
            apply($"#{dlg.Color.R:X2}{dlg.Color.G:X2}{dlg.Color.B:X2}");
        }

        /// <summary>
        /// An item for the combo boxes. ToString returns Text so the box displays the label, and
        /// Value is what the handlers cast and store.
        /// </summary>
        private sealed record Choice(string Text, object Value)
        {
            public override string ToString() => Text;
        }
    }
}
