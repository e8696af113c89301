using System;
using System.Collections.Generic;

namespace WelbeZo.Core;

/// <summary>
/// Jeden vzorek: rychlost v bajtech za sekundu a bajty, které v něm přibyly (ty jdou do spotřeby).
/// Valid = false, když se rychlost nedala spočítat.
/// </summary>
public readonly record struct Rate(double Down, double Up, ulong DownBytes, ulong UpBytes, bool Valid);

/// <summary>
/// Rychlost z přírůstku čítačů adaptérů mezi dvěma čteními. Čítače všech adaptérů se berou
/// jako další základ, aby změna výběru nenesla starý rozdíl.
/// </summary>
public sealed class RateCalculator
{
    private Dictionary<ulong, (ulong Received, ulong Sent)>? _baseline;
    private double _time;

    public Rate Update(IReadOnlyList<AdapterInfo> adapters, ISet<ulong> luids, double time)
    {
        var previous = _baseline;
        double seconds = time - _time;
        _baseline = new Dictionary<ulong, (ulong, ulong)>();
        foreach (var a in adapters) _baseline[a.Luid] = (a.ReceivedBytes, a.SentBytes);
        _time = time;
        if (previous == null || seconds <= 0) return new Rate(0, 0, 0, 0, false);

        ulong down = 0, up = 0;
        foreach (var a in adapters)
        {
            // A new adapter, or one whose counter went down (reset, reconnect), adds nothing, so
            // the sample is never negative or huge.
            if (!luids.Contains(a.Luid) || !previous.TryGetValue(a.Luid, out var b)
                || a.ReceivedBytes < b.Received || a.SentBytes < b.Sent) continue;
            down += a.ReceivedBytes - b.Received;
            up += a.SentBytes - b.Sent;
        }
        return new Rate(down / seconds, up / seconds, down, up, true);
    }

    /// <summary>Zahodí základ (po spánku nebo výpadku), další vzorek tak není platný.</summary>
    public void Reset() => _baseline = null;
}

/// <summary>
/// Historie sekundových vzorků v kruhovém bufferu. Nezměřené sekundy (spánek) jsou uloženy jako
/// NaN: statistiky je vynechají a graf je kreslí jako přerušení.
/// </summary>
public sealed class RateHistory
{
    private readonly double[] _down, _up;
    private int _next, _count;

    public RateHistory(int maxSeconds)
    {
        _down = new double[maxSeconds];
        _up = new double[maxSeconds];
    }

    public void Add(double down, double up)
    {
        _down[_next] = down;
        _up[_next] = up;
        _next = (_next + 1) % _down.Length;
        if (_count < _down.Length) _count++;
    }

    /// <summary>Sekundy, které nebyly změřeny (počítač spal).</summary>
    public void AddGap(int seconds)
    {
        for (int i = Math.Min(seconds, _down.Length); i > 0; i--) Add(double.NaN, double.NaN);
    }

    /// <summary>
    /// Nejnovějších <paramref name="count"/> vzorků od nejstaršího; chybí-li historie, začíná
    /// přerušením (NaN), aby nejnovější vzorek zůstal vpravo.
    /// </summary>
    public (double[] Down, double[] Up) Newest(int count)
    {
        var down = new double[Math.Max(count, 0)];
        var up = new double[down.Length];
        for (int i = 0; i < down.Length; i++)
        {
            int age = down.Length - 1 - i;
            down[i] = age < _count ? _down[At(age)] : double.NaN;
            up[i] = age < _count ? _up[At(age)] : double.NaN;
        }
        return (down, up);
    }

    /// <summary>Maximum a průměr za nejnovějších <paramref name="seconds"/> změřených vzorků; bez nich nuly.</summary>
    public (double PeakDown, double PeakUp, double AvgDown, double AvgUp) Stats(int seconds)
    {
        double peakDown = 0, peakUp = 0, sumDown = 0, sumUp = 0;
        int n = 0;
        // Straight over the ring, since the graph asks for up to a day of samples every second.
        for (int age = 0; age < Math.Min(seconds, _count); age++)
        {
            double down = _down[At(age)], up = _up[At(age)];
            if (double.IsNaN(down)) continue;
            peakDown = Math.Max(peakDown, down);
            peakUp = Math.Max(peakUp, up);
            sumDown += down;
            sumUp += up;
            n++;
        }
        return n == 0 ? (0, 0, 0, 0) : (peakDown, peakUp, sumDown / n, sumUp / n);
    }

    /// <summary>Index of the sample <paramref name="age"/> seconds old (0 = newest).</summary>
    private int At(int age) => (_next - 1 - age + _down.Length) % _down.Length;
}
