/*
 * Shows a connection window with the current, peak and average transfer rates for a chosen time
 * range, plus today's and this billing period's traffic, drawn next to a graph bound to the same
 * AppCore. Range buttons and the on-top toggle change the window at once and also save the choice
 * through core.Change. Refresh reads history, usage and current rates from the core and runs on
 * every core tick. ApplyTexts reloads the localized labels whenever settings change. Both event
 * subscriptions are dropped when the window closes.
 */
using System;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Media;
using WelbeZo.Core;

namespace WelbeZo;

/// <summary>The detailed connection window.</summary>
public partial class GraphWindow : Window
{
    /// <summary>
    /// Range choices in seconds, one toggle button each; the button equal to the saved range starts
    /// checked, and if the saved value matches none, no button is checked.
    /// </summary>
    private static readonly int[] RangeOptions = { 60, 600, 3600, 86400 };

    private readonly AppCore _core;

    internal GraphWindow(AppCore core)
    {
        _core = core;
        InitializeComponent();
        Theme.Attach(this);
        Graph.Attach(core);
        Graph.RangeSeconds = core.Settings.GraphRangeSeconds;
        Topmost = core.Settings.GraphOnTop;

        foreach (int seconds in RangeOptions)
        {
            var button = new RadioButton
            {
                Content = GraphView.RangeLabel(seconds),
                GroupName = "range",
                IsChecked = seconds == Graph.RangeSeconds,
                Margin = new Thickness(0, 0, 4, 0),
                MinWidth = 64,
                Style = (Style)FindResource(typeof(ToggleButton)),
            };
            // Attached after IsChecked is set, so building the buttons does not write settings;
            // each foreach iteration captures its own seconds value.
            button.Checked += (_, _) =>
            {
                Graph.RangeSeconds = seconds;
                core.Change(s => s.GraphRangeSeconds = seconds);
            };
            Ranges.Children.Add(button);
        }

        OnTop.IsChecked = Topmost;
        SpeedButton.Click += (_, _) => core.ShowSpeedTest();
        OnTop.Click += (_, _) =>
        {
            Topmost = OnTop.IsChecked == true;
            core.Change(s => s.GraphOnTop = Topmost);
        };

        PlaceNearTaskbar();

        ApplyTexts();
        Refresh();
        core.Ticked += Refresh;
        core.SettingsChanged += ApplyTexts;
        // Unsubscribing keeps the core's events from refreshing, or holding on to, a closed
        // window.
        Closed += (_, _) =>
        {
            core.Ticked -= Refresh;
            core.SettingsChanged -= ApplyTexts;
        };
    }

    // Bottom-right corner of the work area, clear of the taskbar.
    private void PlaceNearTaskbar()
    {
        var work = SystemParameters.WorkArea;
        // Uses the window's declared size, so with a work area right edge of 1920 and a width of
        // 400, Left becomes 1508.
        Left = work.Right - Width - 12;
        Top = work.Bottom - Height - 12;
    }

    private void ApplyTexts()
    {
        Title = Strings.T("GraphTitle");
        OnTop.Content = Strings.T("OnTop");
        SpeedButton.Content = Strings.T("SpeedTest");
        NowLabel.Text = Strings.T("Now");
        PeakLabel.Text = Strings.T("Peak");
        AvgLabel.Text = Strings.T("Average");
        Refresh();
    }

    private void Refresh()
    {
        // Skips work while hidden after loading, but still fills values before the first load so
        // the window opens with content.
        if (!IsVisible && IsLoaded) return;
        AppSettings s = _core.Settings;
        bool cz = Strings.Czech;
        // Peak and average are computed over the range the graph currently shows.
        var (peakDown, peakUp, avgDown, avgUp) = _core.History.Stats(Graph.RangeSeconds);
        AdapterText.Text = _core.SelectionLabel();
        Pair(NowValue, _core.Current.Down, _core.Current.Up);
        Pair(PeakValue, peakDown, peakUp);
        Pair(AvgValue, avgDown, avgUp);

        // Traffic counted today and in the current billing period.
        DateTime today = DateTime.Today;
        DayUsage day = _core.Usage.Day(today);
        // The billing period starts on the configured billing day; only the download and upload
        // totals are used here.
        var (used, usedUp, _, _) = _core.Usage.Period(today, s.BillingDay);
        UsageText.Text = $"{Strings.T("Today")}: ↓ {Units.Size(day.Down, cz)}  ↑ {Units.Size(day.Up, cz)}     " +
                         $"{Strings.T("ThisMonth")}: ↓ {Units.Size(used, cz)}  ↑ {Units.Size(usedUp, cz)}";
        Graph.InvalidateVisual();
    }

    /// <summary>
    /// Clears the inlines first so repeated refreshes replace the text, then colours each arrow
    /// with the matching graph colour.
    /// </summary>
    private void Pair(TextBlock tb, double down, double up)
    {
        AppSettings s = _core.Settings;
        bool cz = Strings.Czech;
        tb.Inlines.Clear();
        tb.Inlines.Add(new System.Windows.Documents.Run("↓ ") { Foreground = GraphPainter.Brush(s.DownColor) });
        tb.Inlines.Add(new System.Windows.Documents.Run(Units.Rate(down, s.Units, cz) + "   "));
        tb.Inlines.Add(new System.Windows.Documents.Run("↑ ") { Foreground = GraphPainter.Brush(s.UpColor) });
        tb.Inlines.Add(new System.Windows.Documents.Run(Units.Rate(up, s.Units, cz)));
    }
}
