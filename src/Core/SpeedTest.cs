using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Net.Http;
using System.Text;
using System.Threading;
using System.Threading.Tasks;

namespace WelbeZo.Core
{
    public sealed record SpeedTestResult(DateTime When, double Down, double Up,
        double PingMs, double JitterMs, string Adapter, string Server, ulong BytesUsed, bool Busy);

    public readonly record struct SpeedProgress(SpeedPhase Phase, double Value, double Fraction);

    public sealed class SpeedTestException : Exception
    {
        /// <summary>Key of the failure reason ("ErrNoInternet" / "ErrServer" / "ErrTimeout"),
        /// also used as the exception message.</summary>
        public string ReasonKey { get; }
        public SpeedTestException(string reasonKey, Exception? inner = null) : base(reasonKey, inner)
            => ReasonKey = reasonKey;
    }

    /// <summary>Pure statistics for the speed test: absolute speed against a public server.</summary>
    public static class SpeedMath
    {
        /// <summary>Percentile between the closest ranks, the way Excel's PERCENTILE.INC does it.</summary>
        public static double Percentile(IEnumerable<double> values, double p)
        {
            var s = values.OrderBy(x => x).ToList();
            // An empty input returns 0 rather than throwing.
            if (s.Count == 0) return 0;
            // Linear interpolation between neighbouring ranks. Example: 5 values with p = 0.9 give
            // k = 3.6, so the result is s[3] + 0.6 * (s[4] - s[3]).
            double k = (s.Count - 1) * p;
            int f = (int)Math.Floor(k), c = (int)Math.Ceiling(k);
            return s[f] + (s[c] - s[f]) * (k - f);
        }

        /// <summary>Mean variation between consecutive samples. Zero with fewer than two samples.</summary>
        public static double Jitter(IReadOnlyList<double> pings)
        {
            if (pings.Count < 2) return 0;
            double sum = 0;
            // Example: pings of 10, 14 and 12 ms give (4 + 2) / 2 = 3 ms.
            for (int i = 1; i < pings.Count; i++) sum += Math.Abs(pings[i] - pings[i - 1]);
            return sum / (pings.Count - 1);
        }

        /// <summary>How long actual bytes had the link for. A transfer begins once latency has passed,
        /// so that is deducted; never less than half the elapsed time to protect against a measurement glitch.</summary>
        public static double TransferSeconds(double elapsedSeconds, double pingMs)
            => Math.Max(elapsedSeconds - (pingMs / 1000.0), elapsedSeconds * 0.5);

        /// <summary>The speed of a transfer: the 90th percentile of the blocks that lasted at least
        /// 250 ms, because over such a short period the rate belongs more to transport overhead than
        /// to the link. If every block is too short, the result is the average over total bytes and
        /// total time.</summary>
        public static double Representative(IReadOnlyList<(long bytes, double seconds)> blocks)
        {
            var valid = blocks
                .Where(b => b.seconds >= 0.25 && b.bytes > 0)
                .Select(b => b.bytes / b.seconds)
                .ToList();
            // Rates are in bytes per second.
            if (valid.Count > 0) return Percentile(valid, 0.9);
            // Every block was shorter than 250 ms, so the result is total bytes over total
            // seconds. An empty list gives 0.
            double duration = blocks.Sum(b => b.seconds);
            return duration <= 0 ? 0 : blocks.Sum(b => b.bytes) / duration;
        }

        /// <summary>Block size for the next transfer: four times larger after a block that came in
        /// below half a second, so that a fast link does not waste its time on tiny blocks. Caps at
        /// what the server supports (Cloudflare: 100 MB download, 50 MB upload).</summary>
        public static long NextSize(long size, double seconds, long max)
            => seconds >= 0.5 ? size : Math.Min(size * 4, max);

        /// <summary>How much the server itself said it needed (ms) from a Server-Timing header.
        /// Deducted from the ping, so that only the network round-trip remains.</summary>
        public static double ServerTimingMs(string? header)
        {
            if (string.IsNullOrEmpty(header)) return 0;
            int i = header.IndexOf("dur=", StringComparison.OrdinalIgnoreCase);
            if (i < 0) return 0;
            int start = i + 4, end = start;
            while (end < header.Length && (char.IsDigit(header[end]) || header[end] == '.')) end++;
            return double.TryParse(header.Substring(start, end - start), NumberStyles.Float,
                CultureInfo.InvariantCulture, out double ms) ? ms : 0;
        }
    }

    /// <summary>Speed test against a public server over HTTP(S) — no exe, no account, no sign-up.</summary>
    public sealed class SpeedTester
    {
        /// <summary>Cloudflare's speed.cloudflare.com, serving __down and __up.
        /// Overridable via WELBEZO_SPEEDTEST_URL.</summary>
        public static string BaseUrl { get; } =
            Environment.GetEnvironmentVariable("WELBEZO_SPEEDTEST_URL")
            ?? "https://speed.cloudflare.com/";

        /// <summary>Page for a manual speed test when this one fails.</summary>
        public const string FallbackUrl = "https://www.speedtest.net/";

        // UseCookies off: a measurement server ought not to set cookies we then send back.
        static readonly HttpClient Http = CreateHttp();
        static HttpClient CreateHttp()
        {
            var h = new HttpClient(new HttpClientHandler { UseCookies = false })
            { Timeout = TimeSpan.FromSeconds(30) };
            h.DefaultRequestHeaders.UserAgent.ParseAdd("TrafficBar-SpeedTest");
            return h;
        }

        /// <summary>Duration of each direction — long enough for the block size to ramp up
        /// from its starting point (100 KB).</summary>
        public TimeSpan DownloadTime { get; init; } = TimeSpan.FromSeconds(6);
        public TimeSpan UploadTime { get; init; } = TimeSpan.FromSeconds(5);
        /// <summary>Upper bound on bytes per direction — a slow link reaches it by time instead, a fast one shortens the test.</summary>
        public long MaxDownloadBytes { get; init; } = 300_000_000;
        public long MaxUploadBytes { get; init; } = 150_000_000;

        /// <summary>
        /// Runs ping, then download, then upload, in that order, because both transfers use the
        /// measured ping to correct their timing.
        /// </summary>
        public async Task<SpeedTestResult> RunAsync(string adapter, bool busy,
            IProgress<SpeedProgress>? progress, CancellationToken ct)
        {
            try
            {
                ulong used = 0;
                var (ping, jitter, server) = await PingAsync(progress, ct).ConfigureAwait(false);
                var (down, dBytes) = await DownloadAsync(ping, progress, ct).ConfigureAwait(false);
                used += dBytes;
                var (up, uBytes) = await UploadAsync(ping, progress, ct).ConfigureAwait(false);
                used += uBytes;
                return new SpeedTestResult(DateTime.Now, down, up, ping, jitter, adapter, server, used, busy);
            }
            catch (OperationCanceledException) when (ct.IsCancellationRequested) { throw; }
            catch (OperationCanceledException e) { throw new SpeedTestException("ErrTimeout", e); }
            catch (HttpRequestException e) { throw new SpeedTestException("ErrNoInternet", e); }
            catch (SpeedTestException) { throw; }
            catch (Exception e) when (e is IOException or InvalidOperationException)
            { throw new SpeedTestException("ErrServer", e); }
        }

        /// <summary>10 GETs of an empty __down; the first one is dropped (connection setup, TLS, DNS);
        /// ping is the median of the rest.</summary>
        async Task<(double PingMs, double JitterMs, string Server)> PingAsync(
            IProgress<SpeedProgress>? progress, CancellationToken ct)
        {
            var pings = new List<double>();
            string server = "Cloudflare";
            for (int i = 0; i < 10; i++)
            {
                ct.ThrowIfCancellationRequested();
                var sw = Stopwatch.StartNew();
                // ResponseHeadersRead stops the clock when the headers arrive, so the time does
                // not depend on the body.
                using var resp = await Http.GetAsync(BaseUrl + "__down?bytes=0",
                    HttpCompletionOption.ResponseHeadersRead, ct).ConfigureAwait(false);
                sw.Stop();
                EnsureOk(resp);
                server = ServerName(resp) ?? server;
                // Server-Timing holds the server's own processing time, so subtracting it leaves
                // only the network round trip. Example: 48.0 ms measured minus dur=12.5 gives 35.5
                // ms.
                double ms = sw.Elapsed.TotalMilliseconds - SpeedMath.ServerTimingMs(Header(resp, "Server-Timing"));
                // Sample 0 is skipped because it includes connection setup. The floor of 0.1 ms
                // keeps a sample positive when the server's reported duration is larger than the
                // measured time.
                if (i > 0) pings.Add(Math.Max(ms, 0.1));
                // On the first request no sample has been kept yet, so the raw time is shown
                // instead of a median.
                progress?.Report(new SpeedProgress(SpeedPhase.Ping,
                    pings.Count > 0 ? SpeedMath.Percentile(pings, 0.5) : ms, (i + 1) / 10.0));
            }
            return (SpeedMath.Percentile(pings, 0.5), SpeedMath.Jitter(pings), server);
        }

        /// <summary>Streams __down?bytes=N and counts it through a 64 KB buffer (never the whole thing in memory).</summary>
        async Task<(double Bps, ulong Bytes)> DownloadAsync(double pingMs,
            IProgress<SpeedProgress>? progress, CancellationToken ct)
        {
            var blocks = new List<(long, double)>();
            long size = 100_000, total = 0;
            var phase = Stopwatch.StartNew();
            byte[] buffer = new byte[65536];
            // The loop ends on time or on byte count, whichever comes first. The check runs only
            // between blocks, so the last block may overrun both limits.
            while (phase.Elapsed < DownloadTime && total < MaxDownloadBytes)
            {
                ct.ThrowIfCancellationRequested();
                var sw = Stopwatch.StartNew();
                using var resp = await Http.GetAsync(BaseUrl + "__down?bytes=" + size,
                    HttpCompletionOption.ResponseHeadersRead, ct).ConfigureAwait(false);
                EnsureOk(resp);
                // Response and stream are disposed at the end of each loop pass, so only one block
                // is open at a time.
                using var stream = await resp.Content.ReadAsStreamAsync().ConfigureAwait(false);
                long got = 0;
                int r;
                while ((r = await stream.ReadAsync(buffer, 0, buffer.Length, ct).ConfigureAwait(false)) > 0)
                {
                    got += r;
                    // Only after a quarter second of transfer time — at the very start of a download
                    // the arithmetic would otherwise shoot the display up to gigabits.
                    double live = SpeedMath.TransferSeconds(sw.Elapsed.TotalSeconds, pingMs);
                    if (live > 0.25)
                        progress?.Report(new SpeedProgress(SpeedPhase.Download, got / live,
                            Fraction(phase, DownloadTime)));
                }
                sw.Stop();
                total += got;
                // The 1 ms floor keeps a zero-length measurement from dividing by zero in the rate
                // calculations.
                double seconds = Math.Max(SpeedMath.TransferSeconds(sw.Elapsed.TotalSeconds, pingMs), 0.001);
                blocks.Add((got, seconds));
                if (seconds >= 0.25)
                    progress?.Report(new SpeedProgress(SpeedPhase.Download, got / seconds,
                        Fraction(phase, DownloadTime)));
                size = SpeedMath.NextSize(size, seconds, 100_000_000);
            }
            // A download that delivered no bytes at all counts as a server failure, not as a speed
            // of 0.
            if (total == 0) throw new SpeedTestException("ErrServer");
            return (SpeedMath.Representative(blocks), (ulong)total);
        }

        /// <summary>POSTs zero-filled blocks. The time counts from the start of the POST to the response arriving.</summary>
        async Task<(double Bps, ulong Bytes)> UploadAsync(double pingMs,
            IProgress<SpeedProgress>? progress, CancellationToken ct)
        {
            var blocks = new List<(long, double)>();
            long size = 100_000, total = 0;
            var phase = Stopwatch.StartNew();
            while (phase.Elapsed < UploadTime && total < MaxUploadBytes)
            {
                ct.ThrowIfCancellationRequested();
                // A new zero-filled array is allocated for every block, so memory use follows the
                // block size, up to 50 MB.
                var data = new byte[size];
                var sw = Stopwatch.StartNew();
                using (var resp = await Http.PostAsync(BaseUrl + "__up",
                    new ByteArrayContent(data), ct).ConfigureAwait(false))
                {
                    // The stopwatch stops once the response has arrived, so the upload time
                    // includes the server's reply.
                    sw.Stop();
                    EnsureOk(resp);
                }
                // The requested size is counted as sent; success of the request is checked just
                // above.
                total += size;
                double seconds = SpeedMath.TransferSeconds(sw.Elapsed.TotalSeconds, pingMs);
                blocks.Add((size, seconds));
                if (seconds >= 0.25)
                    progress?.Report(new SpeedProgress(SpeedPhase.Upload, size / seconds,
                        Fraction(phase, UploadTime)));
                size = SpeedMath.NextSize(size, seconds, 50_000_000);
            }
            return (SpeedMath.Representative(blocks), (ulong)total);
        }

        static double Fraction(Stopwatch sw, TimeSpan limit)
            => Math.Min(sw.Elapsed.TotalSeconds / limit.TotalSeconds, 1);

        static void EnsureOk(HttpResponseMessage resp)
        {
            if (!resp.IsSuccessStatusCode) throw new SpeedTestException("ErrServer");
        }

        static string? Header(HttpResponseMessage resp, string name)
            => resp.Headers.TryGetValues(name, out var vals) ? string.Join(",", vals) : null;

        /// <summary>Which Cloudflare data center handled the request. Falls back to the suffix of cf-ray.</summary>
        static string? ServerName(HttpResponseMessage resp)
        {
            string? colo = Header(resp, "cf-meta-colo");
            if (!string.IsNullOrEmpty(colo)) return "Cloudflare " + colo;
            string? ray = Header(resp, "cf-ray");
            int dash = ray?.LastIndexOf('-') ?? -1;
            // dash > 0 requires text before the dash. For "abc-XYZ" the result is "Cloudflare
            // XYZ". With no usable header, the caller keeps its previous name.
            return dash > 0 ? "Cloudflare " + ray!.Substring(dash + 1) : null;
        }
    }

    /// <summary>Local statistics of completed speed tests (the 20 newest), empty by default.</summary>
    public sealed class SpeedTestStore
    {
        public const int Keep = 20;
        public const int CurrentVersion = 1;

        private string _path;
        private readonly List<SpeedTestResult> _items = new();

        public SpeedTestStore(string path) => _path = path;

        public IReadOnlyList<SpeedTestResult> Items => _items;

        public void Load()
        {
            _items.Clear();
            // A missing file, or one without a Results list, leaves the store empty.
            if (JsonFile.ReadObject(_path)?["Results"] is not List<object> arr) return;
            foreach (var row in arr.OfType<JsonObj>())
            {
                // Rows whose When does not match the exact format written by Save are skipped.
                if (!DateTime.TryParseExact(row.Str("When"), "yyyy-MM-dd HH:mm:ss",
                        CultureInfo.InvariantCulture, DateTimeStyles.None, out var when)) continue;
                _items.Add(new SpeedTestResult(when,
                    Dbl(row, "Down"), Dbl(row, "Up"), Dbl(row, "PingMs"), Dbl(row, "JitterMs"),
                    row.Str("Adapter") ?? "", row.Str("Server") ?? "",
                    row.ULong("BytesUsed"), row.Bool("Busy", false)));
            }
            // Sorting newest first must come before Trim, so that only the 20 newest are kept.
            _items.Sort((a, b) => b.When.CompareTo(a.When));
            Trim();
        }

        public void Add(SpeedTestResult r)
        {
            // Insert at 0 keeps the newest-first order on the assumption that the new result is
            // the newest. Trim then drops the oldest.
            _items.Insert(0, r);
            Trim();
            Save();
        }

        void Trim()
        {
            if (_items.Count > Keep) _items.RemoveRange(Keep, _items.Count - Keep);
        }

        void Save()
        {
            var arr = _items.Select(r => (object)new JsonObj
            {
                ["When"] = r.When.ToString("yyyy-MM-dd HH:mm:ss", CultureInfo.InvariantCulture),
                ["Down"] = Math.Round(r.Down),
                ["Up"] = Math.Round(r.Up),
                // One decimal.
                ["PingMs"] = Math.Round(r.PingMs, 1),
                ["JitterMs"] = Math.Round(r.JitterMs, 1),
                ["Adapter"] = r.Adapter,
                ["Server"] = r.Server,
                ["BytesUsed"] = r.BytesUsed,
                ["Busy"] = r.Busy,
            }).ToList();
            JsonFile.Write(_path, new JsonObj { ["Version"] = CurrentVersion, ["Results"] = arr });
        }

        /// <summary>
        /// A stored number may come back as double or decimal. Anything else, including a missing
        /// key, reads as 0.
        /// </summary>
        static double Dbl(JsonObj o, string key) => o[key] switch
        {
            double d => d,
            decimal m => (double)m,
            _ => 0.0,
        };

        /// <summary>CSV export; Czech uses a semicolon separator and decimal comma via the cs-CZ culture.</summary>
        public static string ToCsv(IEnumerable<SpeedTestResult> items, bool czech)
        {
            // cs-CZ formats decimals with a comma, which is why the separator is a semicolon.
            var ci = czech ? new CultureInfo("cs-CZ") : CultureInfo.InvariantCulture;
            var sep = czech ? ";" : ",";
            var sb = new StringBuilder();
            sb.AppendLine(czech
                ? "Datum;Stahování (Mb/s);Odesílání (Mb/s);Odezva (ms);Kolísání (ms);Adaptér;Server;Spotřeba dat (MB);Jiný provoz"
                : "Date,Download (Mb/s),Upload (Mb/s),Ping (ms),Jitter (ms),Adapter,Server,Data used (MB),Other traffic");
            foreach (var r in items)
                sb.Append(r.When.ToString("yyyy-MM-dd HH:mm", CultureInfo.InvariantCulture)).Append(sep)
                  .Append((r.Down * 8 / 1e6).ToString("0.0", ci)).Append(sep)
                  .Append((r.Up * 8 / 1e6).ToString("0.0", ci)).Append(sep)
                  .Append(r.PingMs.ToString("0", ci)).Append(sep)
                  .Append(r.JitterMs.ToString("0.0", ci)).Append(sep)
                  .Append(Quote(r.Adapter, sep)).Append(sep)
                  .Append(Quote(r.Server, sep)).Append(sep)
                  .Append((r.BytesUsed / 1e6).ToString("0", ci)).Append(sep)
                  .AppendLine(r.Busy ? (czech ? "ano" : "yes") : (czech ? "ne" : "no"));
            return sb.ToString();
        }

        static string Quote(string s, string sep)
            => s.Contains(sep) || s.Contains("\"") ? "\"" + s.Replace("\"", "\"\"") + "\"" : s;
    }
}
