/*
 * Runs the speed test end to end against a local SpeedServer, then checks how results are kept,
 * trimmed and exported to CSV, and the SpeedMath rules behind the measurement. The server's
 * address reaches SpeedTester through an environment variable set in the static initializer,
 * before any test touches SpeedTester.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using WelbeZo.Core;
using WelbeZo.Stubs;
using Xunit;

namespace WelbeZo.Tests;

/// <summary>The speed test against the local stand-in server, its statistics and its stored history.</summary>
public class SpeedTestTests
{
    /// <summary>SpeedTester reads its override once, so the stand-in starts before SpeedTester is first touched.</summary>
    private static readonly SpeedServer Server = StartServer();

    private static SpeedServer StartServer()
    {
        var server = new SpeedServer();
        Environment.SetEnvironmentVariable("WELBEZO_SPEEDTEST_URL", server.BaseUrl);
        return server;
    }

    private static SpeedTester Quick() => new()
    {
        DownloadTime = TimeSpan.FromMilliseconds(300), UploadTime = TimeSpan.FromMilliseconds(300),
        MaxDownloadBytes = 5_000_000, MaxUploadBytes = 5_000_000,
    };

    [Fact]
    public async Task SpeedTest_MeasuresStoresAndExports()
    {
        Assert.Equal(Server.BaseUrl, SpeedTester.BaseUrl);
        var phases = new List<SpeedPhase>();
        // Progress<T> runs its handler asynchronously, possibly on pool threads, hence the lock
        // and the short delay before the phases are checked.
        var progress = new Progress<SpeedProgress>(p => { lock (phases) phases.Add(p.Phase); });
        var result = await Quick().RunAsync("Wi-Fi, 5 GHz", busy: true, progress, CancellationToken.None);

        Assert.True(result.Down > 0 && result.Up > 0 && result.PingMs > 0);
        Assert.True(result.BytesUsed >= 5_000_000);
        Assert.Equal(("Wi-Fi, 5 GHz", "Cloudflare", true), (result.Adapter, result.Server, result.Busy));
        await Task.Delay(50);
        lock (phases) Assert.Contains(SpeedPhase.Ping, phases);

        using var dir = new TempDir();
        var store = new SpeedTestStore(dir.File("speedtests.json"));
        // Adds twenty-two results a minute apart. The reloaded store holds minutes 21 down to 2,
        // newest first, so Keep is twenty.
        for (int i = 0; i < 22; i++)
            store.Add(result with { When = new DateTime(2026, 1, 1, 8, 0, 0).AddMinutes(i), Down = 1_250_000 + i });
        var loaded = new SpeedTestStore(dir.File("speedtests.json"));
        loaded.Load();
        Assert.Equal(SpeedTestStore.Keep, loaded.Items.Count);
        Assert.Equal(new DateTime(2026, 1, 1, 8, 21, 0), loaded.Items[0].When);
        Assert.Equal(new DateTime(2026, 1, 1, 8, 2, 0), loaded.Items[^1].When);
        Assert.Equal(result.BytesUsed, loaded.Items[0].BytesUsed);

        var one = new[] { loaded.Items[0] with { PingMs = 12.4, JitterMs = 1.25, BytesUsed = 25_000_000 } };
        string[] en = SpeedTestStore.ToCsv(one, czech: false).Split(Environment.NewLine);
        Assert.StartsWith("Date,Download (Mb/s)", en[0]);
        // 1,250,000 bytes per second times 8 is 10.0 megabits; the date carries no seconds.
        Assert.Equal("2026-01-01 08:21,10.0,", en[1][..22]);
        // The adapter name contains a comma, so it is quoted in the English file; 25,000,000 bytes
        // used prints as 25.
        Assert.EndsWith(",\"Wi-Fi, 5 GHz\",Cloudflare,25,yes", en[1]);
        string[] cs = SpeedTestStore.ToCsv(one, czech: true).Split(Environment.NewLine);
        Assert.StartsWith("Datum;Stahování", cs[0]);
        // The Czech export uses semicolons and a decimal comma, so the same name needs no quotes.
        Assert.Contains(";10,0;", cs[1]);
        Assert.EndsWith(";Wi-Fi, 5 GHz;Cloudflare;25;ano", cs[1]);

        // With the server gone, the test fails with the reason that it shows the user.
        Server.Dispose();
        // With the server disposed, the failure carries a reason key for the message.
        var e = await Assert.ThrowsAsync<SpeedTestException>(() => Quick().RunAsync("x", false, null, CancellationToken.None));
        Assert.Equal("ErrNoInternet", e.ReasonKey);
    }

    [Fact]
    public async Task SpeedTest_CancelStopsWithoutReasonText()
    {
        using var cts = new CancellationTokenSource();
        cts.Cancel();
        // ThrowsAnyAsync also accepts derived types such as TaskCanceledException.
        await Assert.ThrowsAnyAsync<OperationCanceledException>(() => Quick().RunAsync("x", false, null, cts.Token));
    }

    [Fact]
    public void Math_RulesOfTheMeasurement()
    {
        // Sorted 1 to 5, position 0.65 × 4 = 2.6 lies between 3 and 4, giving 3.6.
        Assert.Equal(3.6, SpeedMath.Percentile(new double[] { 5, 1, 4, 2, 3 }, 0.65), 6);
        Assert.Equal(0, SpeedMath.Percentile(Array.Empty<double>(), 0.5));
        // The mean gap between neighbours, 4 and 2, gives 3; a single sample has no gap and gives
        // 0.
        Assert.Equal(3, SpeedMath.Jitter(new double[] { 10, 14, 12 }));
        Assert.Equal(0, SpeedMath.Jitter(new double[] { 10 }));
        // One second less 100 ms is 0.9; with 900 ms the expected value is 0.5, not 0.1.
        Assert.Equal(0.9, SpeedMath.TransferSeconds(1.0, 100), 6);
        Assert.Equal(0.5, SpeedMath.TransferSeconds(1.0, 900), 6);
        // Blocks under 250 ms are left out; with none long enough, total bytes over total time.
        Assert.Equal(1000, SpeedMath.Representative(new List<(long, double)> { (1000, 1.0), (1, 0.1) }));
        // In the first case the 0.1 s block is dropped, leaving 1000 bytes in 1.0 s; in the second
        // both blocks are short, so 200 bytes over 0.2 s gives 1000.
        Assert.Equal(1000, SpeedMath.Representative(new List<(long, double)> { (100, 0.1), (100, 0.1) }), 6);
        // A 0.2 s block makes the next size four times larger. From 400 that gives 1600, capped at
        // 1000. A 0.5 s block keeps 100.
        Assert.Equal(400, SpeedMath.NextSize(100, 0.2, 1000));
        Assert.Equal(1000, SpeedMath.NextSize(400, 0.2, 1000));
        Assert.Equal(100, SpeedMath.NextSize(100, 0.5, 1000));
        // The number after dur= is read as milliseconds.
        Assert.Equal(12.5, SpeedMath.ServerTimingMs("cfRequestDuration;dur=12.5"));
        Assert.Equal(0, SpeedMath.ServerTimingMs("nothing"));
    }
}
