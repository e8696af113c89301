using System;
using System.Globalization;

namespace WelbeZo.Core
{
    /// <summary>
    /// Formats speed values for the always-on-screen strip.
    ///
    /// The number has to stay short: one decimal place is used under 10
    /// and none above.
    /// </summary>
    public static class Units
    {
        /// <summary>
        /// Rate units step by 1024 for bytes and by 1000 for bits. GB/s and Gb/s are the top units,
        /// so larger values just grow the number.
        /// </summary>
        private static readonly string[] ByteRate = { "B/s", "KB/s", "MB/s", "GB/s" };
        private static readonly string[] BitRate  = { "b/s", "kb/s", "Mb/s", "Gb/s" };
        /// <summary>
        /// Sizes go up to TB because usage totals can run for months. They also step by 1024.
        /// </summary>
        private static readonly string[] ByteSize = { "B", "KB", "MB", "GB", "TB" };

        /// <summary>
        /// Returns the rate as separate number ("3,4") and unit ("MB/s") strings.
        /// Separate because the tray strip renders them with different styling.
        /// </summary>
        public static (string Number, string Unit) RateParts(double bytesPerSecond, UnitMode mode, bool czech)
        {
            // NaN and negative rates, for example from a counter reset, are shown as 0 instead of
            // as garbage text.
            if (double.IsNaN(bytesPerSecond) || bytesPerSecond < 0) bytesPerSecond = 0;

            // Bits mode multiplies by 8 before scaling. For example, 125,000 B/s becomes 1,000,000
            // b/s, which is shown as "1,0 Mb/s" in Czech and "1.0 Mb/s" in English.
            double v    = mode == UnitMode.Bits ? bytesPerSecond * 8 : bytesPerSecond;
            double k    = mode == UnitMode.Bits ? 1000.0 : 1024.0;
            string[] up = mode == UnitMode.Bits ? BitRate : ByteRate;

            int i = 0;
            // The threshold is 999.5 rather than 1000 so that a value that would round to "1000"
            // moves to the next unit instead. For example, 999.6 B/s is shown as "1,0 KB/s" in
            // Czech and "1.0 KB/s" in English, not "1000 B/s".
            while (v >= 999.5 && i < up.Length - 1) { v /= k; i++; }

            // Plain B/s or b/s is always a whole number, so it never needs a decimal separator.
            string num = i == 0 ? Math.Round(v).ToString("0", CultureInfo.InvariantCulture) : Number(v, czech);
            return (num, up[i]);
        }

        public static string Rate(double bytesPerSecond, UnitMode mode, bool czech)
        {
            var (num, unit) = RateParts(bytesPerSecond, mode, czech);
            return num + " " + unit;
        }

        public static string Size(ulong bytes, bool czech)
        {
            // Sizes move to the next unit at 1000 but divide by 1024. This keeps the number at
            // three digits or fewer. For example, 1000 B gives "0.98 KB".
            double v = bytes;
            int i = 0;
            while (v >= 1000 && i < ByteSize.Length - 1) { v /= 1024.0; i++; }
            // Under 1000 bytes the exact integer is printed, with no rounding.
            if (i == 0) return bytes + " B";
            // Decimals shrink as the value grows, so the string stays at about four characters:
            // 1.23, 12.3, 123.
            string format = v < 10 ? "0.00" : v < 100 ? "0.0" : "0";
            return Sep(v.ToString(format, CultureInfo.InvariantCulture), czech) + " " + ByteSize[i];
        }

        private static string Number(double v, bool czech)
        {
            // The cutoff is 9.95 rather than 10 so that 9.96 rounds to "10" instead of printing
            // "10.0", which would be one character longer.
            string s = v < 9.95
                ? v.ToString("0.0", CultureInfo.InvariantCulture)
                : Math.Round(v).ToString("0", CultureInfo.InvariantCulture);
            return Sep(s, czech);
        }

        /// <summary>
        /// Only the decimal point is swapped, because invariant formatting is used everywhere. No
        /// thousands separators are ever produced.
        /// </summary>
        private static string Sep(string s, bool czech)
            => czech ? s.Replace('.', ',') : s;
    }
}
