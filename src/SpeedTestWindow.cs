using System;
using System.Globalization;
using System.IO;
using System.Text;
using System.Threading;
using System.Windows;
using System.Windows.Controls;
using WelbeZo.Core;

namespace WelbeZo;

/// <summary>
/// Test rychlosti proti veřejnému serveru: odezva, stahování a odesílání, upozornění na jiný
/// provoz na lince, historie posledních měření a její export do CSV.
/// </summary>
internal sealed class SpeedTestWindow : Window
{
    /// <summary>Nad tímto provozem (B/s v součtu) by jiný provoz zkreslil výsledek.</summary>
    private const double BusyThreshold = 50 * 1024;

    private readonly AppCore _core;
    private readonly TextBlock _hint = Muted();
    private readonly TextBlock _status = new() { TextWrapping = TextWrapping.Wrap, Margin = new Thickness(0, 10, 0, 6) };
    private readonly TextBlock _pingLabel = Muted(), _downLabel = Muted(), _upLabel = Muted();
    private readonly TextBlock _pingValue = Big(), _downValue = Big(), _upValue = Big();
    private readonly TextBlock _jitter = Muted();
    private readonly ProgressBar _progress = new() { Height = 4, Maximum = 1, Margin = new Thickness(0, 4, 0, 8), Visibility = Visibility.Hidden };
    private readonly Button _start = new() { MinWidth = 120, Margin = new Thickness(0, 0, 8, 0) };
    private readonly Button _anyway = new() { Margin = new Thickness(0, 0, 8, 0), Visibility = Visibility.Collapsed };
    private readonly Button _cancel = new() { Margin = new Thickness(0, 0, 8, 0), Visibility = Visibility.Collapsed };
    private readonly Button _fallback = new() { Visibility = Visibility.Collapsed };
    private readonly TextBlock _historyTitle = new() { FontWeight = FontWeights.SemiBold, Margin = new Thickness(0, 16, 0, 4) };
    private readonly Grid _history = new();
    private readonly Button _export = new() { HorizontalAlignment = HorizontalAlignment.Left, Margin = new Thickness(0, 8, 0, 0) };
    private readonly TextBlock _saved = Muted();

    private CancellationTokenSource? _cts;
    /// <summary>Stav se skládá až při zobrazení, aby se po změně jazyka přeložil.</summary>
    private Func<string> _statusText = () => Strings.T("SpeedReady");
    private SpeedTestResult? _result;

    public SpeedTestWindow(AppCore core)
    {
        _core = core;
        Width = 560;
        SizeToContent = SizeToContent.Height;
        ResizeMode = ResizeMode.CanMinimize;
        WindowStartupLocation = WindowStartupLocation.CenterScreen;
        Theme.Attach(this);
        _start.Style = (Style)Application.Current.FindResource("AccentButtonStyle");

        var values = new Grid();
        for (int i = 0; i < 3; i++) values.ColumnDefinitions.Add(new ColumnDefinition());
        AddCell(values, 0, _pingLabel, _pingValue, _jitter);
        AddCell(values, 1, _downLabel, _downValue);
        AddCell(values, 2, _upLabel, _upValue);

        var buttons = new StackPanel { Orientation = Orientation.Horizontal };
        foreach (var b in new[] { _start, _anyway, _cancel, _fallback }) buttons.Children.Add(b);

        var root = new StackPanel { Margin = new Thickness(20, 16, 20, 16) };
        foreach (UIElement e in new UIElement[] { _hint, _status, values, _progress, buttons, _historyTitle,
                     new ScrollViewer { Content = _history, MaxHeight = 220, VerticalScrollBarVisibility = ScrollBarVisibility.Auto },
                     _export, _saved })
            root.Children.Add(e);
        Content = root;

        _start.Click += (_, _) => { if (_cts is not null) _cts.Cancel(); else Begin(); };
        _anyway.Click += (_, _) => Run(busy: true);
        _cancel.Click += (_, _) => ShowState(ready: true, () => Strings.T("SpeedReady"));
        _fallback.Click += (_, _) => AppCore.OpenUrl(SpeedTester.FallbackUrl);
        _export.Click += (_, _) => Export();

        ApplyTexts();
        core.SettingsChanged += ApplyTexts;
        Closed += (_, _) =>
        {
            core.SettingsChanged -= ApplyTexts;
            _cts?.Cancel();
        };
    }

    private static TextBlock Muted()
    {
        var tb = new TextBlock { TextWrapping = TextWrapping.Wrap };
        tb.SetResourceReference(TextBlock.ForegroundProperty, "TextFillColorSecondaryBrush");
        return tb;
    }

    private static TextBlock Big() => new() { FontSize = 24, FontWeight = FontWeights.SemiBold, Text = "–" };

    private static void AddCell(Grid grid, int column, params UIElement[] items)
    {
        var cell = new StackPanel();
        foreach (var item in items) cell.Children.Add(item);
        Grid.SetColumn(cell, column);
        grid.Children.Add(cell);
    }

    private void ApplyTexts()
    {
        Title = Strings.T("SpeedTitle");
        _hint.Text = Strings.T("SpeedHint");
        _pingLabel.Text = Strings.T("SpeedPing");
        _downLabel.Text = Strings.T("Download");
        _upLabel.Text = Strings.T("Upload");
        _start.Content = Strings.T(_cts is null ? "SpeedStart" : "SpeedStop");
        _anyway.Content = Strings.T("SpeedRunAnyway");
        _cancel.Content = Strings.T("Cancel");
        _fallback.Content = Strings.T("SpeedFallback");
        _historyTitle.Text = Strings.T("SpeedHistory");
        _export.Content = Strings.T("SpeedExport");
        _status.Text = _statusText();
        if (_result is not null) ShowResult(_result);
        FillHistory();
    }

    private string Rate(double bytesPerSecond) => Units.Rate(bytesPerSecond, _core.Settings.Units, Strings.Czech);

    /// <summary>Před spuštěním: když po lince běží jiný provoz, nejdřív se zeptá.</summary>
    private void Begin()
    {
        var now = _core.Current;
        if (now.Down + now.Up <= BusyThreshold) { Run(busy: false); return; }
        ShowState(ready: false, () => Strings.F("SpeedBusy", Rate(now.Down), Rate(now.Up)));
    }

    /// <summary>Přepne mezi tlačítkem Spustit a volbou Přesto spustit / Zrušit.</summary>
    private void ShowState(bool ready, Func<string> status)
    {
        _statusText = status;
        _status.Text = status();
        _start.Visibility = ready ? Visibility.Visible : Visibility.Collapsed;
        _anyway.Visibility = _cancel.Visibility = ready ? Visibility.Collapsed : Visibility.Visible;
    }

    private async void Run(bool busy)
    {
        ShowState(ready: true, () => Strings.T("PhasePing"));
        _fallback.Visibility = Visibility.Collapsed;
        _result = null;
        _pingValue.Text = _downValue.Text = _upValue.Text = "–";
        _jitter.Text = "";
        _progress.Value = 0;
        _progress.Visibility = Visibility.Visible;
        _cts = new CancellationTokenSource();
        _start.Content = Strings.T("SpeedStop");
        var progress = new Progress<SpeedProgress>(OnProgress);
        try
        {
            var result = await new SpeedTester().RunAsync(_core.SelectionLabel(), busy, progress, _cts.Token);
            _result = result;
            ShowResult(result);
            _core.SpeedTests.Add(result);
            _statusText = () => Strings.F("SpeedDone", result.Server, Units.Size(result.BytesUsed, Strings.Czech));
            FillHistory();
        }
        catch (OperationCanceledException)
        {
            _statusText = () => Strings.T("SpeedStopped");
        }
        catch (SpeedTestException e)
        {
            Log.Error(e);
            _statusText = () => Strings.F("SpeedFailed", Strings.T(e.ReasonKey));
            _fallback.Visibility = Visibility.Visible;
        }
        finally
        {
            _cts.Dispose();
            _cts = null;
            _start.Content = Strings.T("SpeedStart");
            _progress.Visibility = Visibility.Hidden;
        }
        _status.Text = _statusText();
    }

    private void OnProgress(SpeedProgress p)
    {
        if (_cts is null) return;
        _progress.Value = p.Fraction;
        string phase = p.Phase switch { SpeedPhase.Ping => "PhasePing", SpeedPhase.Download => "PhaseDown", _ => "PhaseUp" };
        _statusText = () => Strings.T(phase);
        _status.Text = _statusText();
        if (p.Phase == SpeedPhase.Ping) _pingValue.Text = $"{p.Value:0} ms";
        else if (p.Phase == SpeedPhase.Download) _downValue.Text = Rate(p.Value);
        else _upValue.Text = Rate(p.Value);
    }

    private void ShowResult(SpeedTestResult r)
    {
        _pingValue.Text = $"{r.PingMs:0} ms";
        _jitter.Text = Strings.F("SpeedJitter", r.JitterMs.ToString("0.0", Strings.Czech ? new CultureInfo("cs-CZ") : CultureInfo.InvariantCulture));
        _downValue.Text = Rate(r.Down);
        _upValue.Text = Rate(r.Up);
    }

    /// <summary>Tabulka posledních měření, nejnovější nahoře.</summary>
    private void FillHistory()
    {
        _history.Children.Clear();
        _history.RowDefinitions.Clear();
        _history.ColumnDefinitions.Clear();
        var items = _core.SpeedTests.Items;
        _export.IsEnabled = items.Count > 0;
        if (items.Count == 0)
        {
            var none = Muted();
            none.Text = Strings.T("SpeedNoHistory");
            _history.Children.Add(none);
            return;
        }
        for (int c = 0; c < 5; c++) _history.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
        AddRow(0, Strings.T("SpeedColDate"), Strings.T("Download"), Strings.T("Upload"), Strings.T("SpeedColPing"), "");
        for (int i = 0; i < items.Count; i++)
        {
            var r = items[i];
            AddRow(i + 1, r.When.ToString(Strings.Czech ? "d. M. yyyy H:mm" : "yyyy-MM-dd HH:mm", CultureInfo.InvariantCulture),
                Rate(r.Down), Rate(r.Up), $"{r.PingMs:0} ms", r.Busy ? Strings.T("SpeedBusyMark") : "");
        }
    }

    private void AddRow(int row, params string[] cells)
    {
        _history.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });
        for (int c = 0; c < cells.Length; c++)
        {
            var tb = row == 0 || c == cells.Length - 1 ? Muted() : new TextBlock();
            tb.Text = cells[c];
            tb.Margin = new Thickness(0, 1, 16, 1);
            Grid.SetRow(tb, row);
            Grid.SetColumn(tb, c);
            _history.Children.Add(tb);
        }
    }

    private void Export()
    {
        var dlg = new Microsoft.Win32.SaveFileDialog
        {
            FileName = "TrafficBar-speedtest.csv",
            DefaultExt = ".csv",
            Filter = "CSV (*.csv)|*.csv",
        };
        if (dlg.ShowDialog(this) != true) return;
        try
        {
            // UTF-8 s BOM, aby Excel poznal diakritiku v záhlaví.
            File.WriteAllText(dlg.FileName, SpeedTestStore.ToCsv(_core.SpeedTests.Items, Strings.Czech), new UTF8Encoding(true));
            _saved.Text = Strings.F("SpeedSaved", dlg.FileName);
        }
        catch (Exception e) when (e is IOException or UnauthorizedAccessException)
        {
            Log.Error(e);
            _saved.Text = e.Message;
        }
    }
}
