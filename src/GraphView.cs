using System;
using System.Globalization;
using System.Windows;
using System.Windows.Media;
using WelbeZo.Core;

namespace WelbeZo;

/// <summary>
/// Graf okna grafu: nejnovějších <see cref="RangeSeconds"/> sekund historie přes celou šířku,
/// v měřítku jejich maxima, s popisem maxima a obou konců časové osy.
/// </summary>
public sealed class GraphView : FrameworkElement
{
    private const double LabelHeight = 18;
    private AppCore? _core;

    /// <summary>Kolik nejnovějších sekund historie graf ukazuje.</summary>
    public int RangeSeconds { get; set; } = 60;

    internal void Attach(AppCore core) => _core = core;

    /// <summary>Popis rozsahu na tlačítku a na ose: "1 min", "10 min", "1 h", "24 h".</summary>
    public static string RangeLabel(int seconds)
        => seconds < 3600 ? $"{seconds / 60} min" : $"{seconds / 3600} h";

    protected override void OnRender(DrawingContext dc)
    {
        var area = new Rect(0, 0, ActualWidth, Math.Max(ActualHeight - LabelHeight, 0));
        dc.DrawRectangle(Resource("SubtleFillColorSecondaryBrush"), new Pen(Resource("DividerStrokeColorDefaultBrush"), 1), area);
        if (_core is null || area.Width < 1 || area.Height < 1) return;

        int columns = Math.Max(1, Math.Min((int)area.Width, RangeSeconds));
        var (down, up) = _core.History.Newest(RangeSeconds);
        double[] downCols = Columns(down, columns), upCols = Columns(up, columns);
        GraphPainter.Draw(dc, area, downCols, upCols, _core.Settings);

        double peak = Math.Max(GraphPainter.Peak(downCols), GraphPainter.Peak(upCols));
        Label(dc, Units.Rate(peak, _core.Settings.Units, Strings.Czech), new Point(4, 2), false);
        Label(dc, RangeLabel(RangeSeconds), new Point(0, area.Bottom + 2), false);
        Label(dc, Strings.T("NowShort"), new Point(area.Right, area.Bottom + 2), true);
    }

    /// <summary>
    /// Vzorky do sloupců: každý sloupec nese maximum svých sekund, aby krátká špička nezmizela;
    /// sloupec jen z přerušení zůstane přerušením.
    /// </summary>
    private static double[] Columns(double[] samples, int columns)
    {
        var result = new double[columns];
        for (int c = 0; c < columns; c++)
        {
            int from = (int)((long)c * samples.Length / columns), to = (int)((long)(c + 1) * samples.Length / columns);
            double max = double.NaN;
            for (int i = from; i < to; i++)
                if (!double.IsNaN(samples[i]) && (double.IsNaN(max) || samples[i] > max)) max = samples[i];
            result[c] = max;
        }
        return result;
    }

    private void Label(DrawingContext dc, string text, Point at, bool alignRight)
    {
        var ft = new FormattedText(text, CultureInfo.CurrentUICulture, FlowDirection.LeftToRight,
            new Typeface("Segoe UI"), 12, Resource("TextFillColorSecondaryBrush"),
            VisualTreeHelper.GetDpi(this).PixelsPerDip);
        dc.DrawText(ft, alignRight ? new Point(at.X - ft.Width, at.Y) : at);
    }

    private Brush Resource(string key) => TryFindResource(key) as Brush ?? Brushes.Gray;
}
