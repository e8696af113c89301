using System;
using System.Windows;
using System.Windows.Media;
using WelbeZo.Core;

namespace WelbeZo;

/// <summary>
/// Kreslení grafu společné pro okno grafu a proužek: jeden vzorek na sloupec, stahování a
/// odesílání ve třech stylech podle <see cref="GraphStyle"/>. Nezměřené sekundy (NaN) jsou
/// přerušení: sloupec bez dat se jen slabě vyplní.
/// </summary>
internal static class GraphPainter
{
    private static readonly Brush GapBrush = Brush("#808080", 0x30);

    /// <summary>Zmražený štětec z "#RRGGBB" (zmražený jde sdílet a kreslí se rychleji).</summary>
    public static SolidColorBrush Brush(string hex) => Brush(hex, 0xFF);

    private static SolidColorBrush Brush(string hex, byte alpha)
    {
        var c = (Color)ColorConverter.ConvertFromString(hex);
        var brush = new SolidColorBrush(Color.FromArgb(alpha, c.R, c.G, c.B));
        brush.Freeze();
        return brush;
    }

    /// <summary>Nejvyšší změřená hodnota (přerušení se nepočítají), alespoň 1 B/s.</summary>
    public static double Peak(double[] values)
    {
        double peak = 1;
        foreach (double v in values) if (v > peak) peak = v;
        return peak;
    }

    /// <summary>Nakreslí vzorky do <paramref name="area"/>; nejnovější je vpravo.</summary>
    public static void Draw(DrawingContext dc, Rect area, double[] down, double[] up, AppSettings s)
    {
        if (down.Length == 0 || area.Width <= 0 || area.Height <= 0) return;
        Brush downBrush = Brush(s.DownColor), upBrush = Brush(s.UpColor);
        switch (s.GraphStyle)
        {
            case GraphStyle.Mirror:
            {
                // Stahování nahoru a odesílání dolů od středu, obojí v jednom měřítku.
                double scale = Math.Max(Peak(down), Peak(up)), middle = area.Top + area.Height / 2;
                Columns(dc, area, down, i => (middle - Height(down[i], scale, area.Height / 2), middle), downBrush);
                Columns(dc, area, up, i => (middle, middle + Height(up[i], scale, area.Height / 2)), upBrush);
                Gaps(dc, area, down);
                break;
            }
            case GraphStyle.SideBySide:
            {
                // Dvě poloviny vedle sebe, každá ve vlastním měřítku.
                double half = Math.Max(area.Width / 2 - 1, 0);
                var left = new Rect(area.Left, area.Top, half, area.Height);
                var right = new Rect(area.Right - half, area.Top, half, area.Height);
                double downScale = Peak(down), upScale = Peak(up);
                Columns(dc, left, down, i => (left.Bottom - Height(down[i], downScale, left.Height), left.Bottom), downBrush);
                Columns(dc, right, up, i => (right.Bottom - Height(up[i], upScale, right.Height), right.Bottom), upBrush);
                Gaps(dc, left, down);
                Gaps(dc, right, up);
                break;
            }
            default:
            {
                // Přes sebe: odesílání přes stahování a jejich společná část v barvě překrytí.
                double scale = Math.Max(Peak(down), Peak(up)), bottom = area.Bottom;
                Columns(dc, area, down, i => (bottom - Height(down[i], scale, area.Height), bottom), downBrush);
                Columns(dc, area, up, i => (bottom - Height(up[i], scale, area.Height), bottom), upBrush);
                Columns(dc, area, down, i => (bottom - Height(Math.Min(down[i], up[i]), scale, area.Height), bottom),
                    Brush(s.OverlapColor));
                Gaps(dc, area, down);
                break;
            }
        }
    }

    private static double Height(double value, double scale, double full)
        => value > 0 ? Math.Min(value / scale, 1) * full : 0;

    /// <summary>Jeden sloupec na vzorek, všechny jako jedna geometrie; přerušení (NaN) vynechá.</summary>
    private static void Columns(DrawingContext dc, Rect area, double[] values, Func<int, (double Top, double Bottom)> span, Brush brush)
    {
        double width = area.Width / values.Length;
        var bars = new StreamGeometry();
        using (StreamGeometryContext ctx = bars.Open())
            for (int i = 0; i < values.Length; i++)
            {
                if (double.IsNaN(values[i])) continue;
                var (top, bottom) = span(i);
                if (bottom - top > 0) Box(ctx, area.Left + i * width, top, width, bottom);
            }
        bars.Freeze();
        dc.DrawGeometry(brush, null, bars);
    }

    /// <summary>Sloupce přerušení přes celou výšku slabou výplní, aby se lišily od nulového provozu.</summary>
    private static void Gaps(DrawingContext dc, Rect area, double[] values)
    {
        double width = area.Width / values.Length;
        var gaps = new StreamGeometry();
        using (StreamGeometryContext ctx = gaps.Open())
            for (int i = 0; i < values.Length; i++)
                if (double.IsNaN(values[i])) Box(ctx, area.Left + i * width, area.Top, width, area.Bottom);
        gaps.Freeze();
        dc.DrawGeometry(GapBrush, null, gaps);
    }

    private static void Box(StreamGeometryContext ctx, double x, double top, double width, double bottom)
    {
        ctx.BeginFigure(new Point(x, top), isFilled: true, isClosed: true);
        ctx.PolyLineTo(new[] { new Point(x + width, top), new Point(x + width, bottom), new Point(x, bottom) },
            isStroked: false, isSmoothJoin: false);
    }
}
