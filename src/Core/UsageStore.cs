using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;

namespace WelbeZo.Core
{
    /// <summary>Bytes for one local-timezone day.</summary>
    public sealed class DayUsage
    {
        /// <summary>
        /// Day totals are unsigned 64-bit values and are added to without overflow checks.
        /// </summary>
        public ulong Down { get; set; }
        public ulong Up { get; set; }
    }

    /// <summary>
    /// Per-day traffic totals, local time, pruned to ~800 days so the file
    /// stays a few KB for years.
    ///
    /// Bucketing uses the *civil* date rather than bucketing UTC epoch seconds,
    /// so a billing period doesn't shift by an hour at DST.
    /// </summary>
    public sealed class UsageStore
    {
        public const int CurrentVersion = 1;
        /// <summary>
        /// Days older than today minus KeepDays are removed, but only when Save runs. Load keeps
        /// everything it reads.
        /// </summary>
        public const int KeepDays = 800;
        private const string DateFormat = "yyyy-MM-dd";

        /// <summary>
        /// Keys are "yyyy-MM-dd" strings, so ordinal ordering is also chronological ordering.
        /// </summary>
        private Dictionary<string, DayUsage> _days = new();
        private readonly string _path;

        public UsageStore(string path) => _path = path;

        /// <summary>True when data changed since the last Save.</summary>
        public bool Dirty { get; private set; }

        public void Load()
        {
            // Load replaces the in-memory state completely, so unsaved Add calls are lost if Load
            // is called again.
            _days = new Dictionary<string, DayUsage>();
            // A missing or unreadable file, or a file without "Days", leaves the store empty.
            JsonObj? days = JsonFile.ReadObject(_path)?.Obj("Days");
            if (days == null) return;
            foreach (var kv in days)
            {
                // Entries whose key is not a valid date, or whose value is not an object, are
                // skipped silently rather than failing the whole load.
                if (kv.Value is JsonObj day && TryDate(kv.Key, out _))
                    _days[kv.Key] = new DayUsage { Down = day.ULong("Down"), Up = day.ULong("Up") };
            }
        }

        public void Save()
        {
            // Pruning happens at save time, so the file never grows past about KeepDays entries.
            Prune(DateTime.Now.Date);
            var days = new JsonObj();
            // Sorting by key makes the file's day order stable and chronological.
            foreach (var kv in _days.OrderBy(k => k.Key, StringComparer.Ordinal))
                days.Add(kv.Key, new JsonObj { { "Down", kv.Value.Down }, { "Up", kv.Value.Up } });
            JsonFile.Write(_path, new JsonObj { { "Version", CurrentVersion }, { "Days", days } });
            Dirty = false;
        }

        public void Add(DateTime localNow, ulong down, ulong up)
        {
            // Ticks with no traffic create no day entry and do not mark the store dirty.
            if (down == 0 && up == 0) return;
            // The caller must pass local time. The bucket is the civil date of localNow.
            string key = Key(localNow);
            if (!_days.TryGetValue(key, out DayUsage? day))
                _days[key] = day = new DayUsage();
            day.Down += down;
            day.Up += up;
            Dirty = true;
        }

        /// <summary>What one calendar day has cost, or zero if nothing was recorded.</summary>
        public DayUsage Day(DateTime date)
            => _days.TryGetValue(Key(date), out var day) ? day : new DayUsage();

        /// <summary>Totals for the billing period containing <paramref name="today"/>.</summary>
        public (ulong Down, ulong Up, DateTime From, DateTime To) Period(DateTime today, int billingDay)
        {
            DateTime from = Billing.PeriodStart(today, billingDay);
            // The period is inclusive on both ends. For example, a start of 15 Jan gives an end of
            // 14 Feb.
            DateTime to = from.AddMonths(1).AddDays(-1);
            ulong down = 0, up = 0;
            foreach (var kv in _days)
            {
                // Every stored day is scanned on each call. This stays cheap because pruning keeps
                // the store to about 800 entries.
                if (!TryDate(kv.Key, out DateTime d)) continue;
                if (d < from || d > to) continue;
                down += kv.Value.Down;
                up += kv.Value.Up;
            }
            return (down, up, from, to);
        }

        private void Prune(DateTime today)
        {
            // For example, with today on 1 Mar 2025 and KeepDays of 800, the cutoff is 800 days
            // earlier. Days before the cutoff are dropped, and the cutoff day itself is kept.
            DateTime cutoff = today.AddDays(-KeepDays);
            // The keys are copied with ToList because entries are removed while looping.
            foreach (string key in _days.Keys.ToList())
                if (TryDate(key, out DateTime d) && d < cutoff)
                    _days.Remove(key);
        }

        private static bool TryDate(string key, out DateTime date)
            => DateTime.TryParseExact(key, DateFormat, CultureInfo.InvariantCulture,
                DateTimeStyles.None, out date);

        private static string Key(DateTime d) => d.ToString(DateFormat, CultureInfo.InvariantCulture);
    }

    /// <summary>
    /// When the current billing period started.
    ///
    /// A billing day of 15 means "the period is the 15th of this month to the
    /// 14th of next" — matching a provider invoice that runs from the 15th.
    /// Day is clamped to 28 so a period always exists.
    /// </summary>
    public static class Billing
    {
        public static DateTime PeriodStart(DateTime today, int day)
        {
            // Any time of day is ignored, so the result always falls at midnight.
            today = today.Date;
            // The day is clamped to 1..28 so that new DateTime never throws in February. A setting
            // of 31 therefore behaves as 28.
            day = AppSettings.Clamp(day, 1, 28);
            var start = new DateTime(today.Year, today.Month, day);
            // Before the billing day of this month, the period started in the previous month. For
            // example, with today 10 Mar and day 15, the period starts 15 Feb.
            return today < start ? start.AddMonths(-1) : start;
        }
    }
}
