/*
 * Words byte counts, milliseconds, time spans and UTC moments in the current language by choosing
 * the unit or bucket here and passing the number to a Loc pattern looked up by key. A null value
 * gives the Missing text, as does a negative value, or NaN milliseconds, for bytes and
 * milliseconds; Moment gives its never text instead.
 */
using System;
using System.Globalization;

namespace Brinoto.App.Localization
{
    /// <summary>Amounts, durations and moments, worded in the current language.</summary>
    public static class Quantities
    {
        public const string Missing = "Quantity_Missing";

        public static string Bytes(long? bytes, Loc loc)
        {
            if (!bytes.HasValue || bytes.Value < 0)
            {
                return loc.Get(Missing);
            }
            double value = bytes.Value;
            // Each step divides by 1024 until the value drops below it, so 1536 bytes gives 1.5
            // and Unit_Kilobytes. Gigabytes is the last unit, so 2 TiB reads as 2048.
            if (value < 1024)
            {
                return loc.Format("Unit_Bytes", bytes.Value);
            }
            value /= 1024;
            if (value < 1024)
            {
                return loc.Format("Unit_Kilobytes", Rounded(value, loc));
            }
            value /= 1024;
            if (value < 1024)
            {
                return loc.Format("Unit_Megabytes", Rounded(value, loc));
            }
            return loc.Format("Unit_Gigabytes", Rounded(value / 1024, loc));
        }

        public static string Milliseconds(double? milliseconds, Loc loc)
        {
            if (!milliseconds.HasValue || double.IsNaN(milliseconds.Value) || milliseconds.Value < 0)
            {
                return loc.Get(Missing);
            }
            // Math.Round rounds halves to even, so 2.5 ms shows as 2.
            return loc.Format("Unit_Milliseconds", Math.Round(milliseconds.Value).ToString("0", loc.Culture));
        }

        /// <summary>Hours, minutes and seconds, as <c>1:05:09</c>; a day or more adds the days.</summary>
        public static string Duration(TimeSpan? duration, Loc loc)
        {
            if (!duration.HasValue)
            {
                return loc.Get(Missing);
            }
            TimeSpan value = duration.Value < TimeSpan.Zero ? TimeSpan.Zero : duration.Value;
            // Hours leaves out whole days, which the Days branch adds back: 26 h 5 min 9 s gives
            // Days 1 and the clock 2:05:09.
            string clock = string.Format(CultureInfo.InvariantCulture, "{0}:{1:00}:{2:00}",
                value.Hours, value.Minutes, value.Seconds);
            return value.Days > 0
                ? loc.Format("Duration_DaysAndClock", value.Days, clock)
                : clock;
        }

        /// <summary>How long ago a UTC moment was, roughly; never when there is none.</summary>
        public static string Moment(DateTime? utc, Loc loc)
        {
            if (!utc.HasValue)
            {
                return loc.Get("Moment_Never");
            }
            // A moment in the future gives a negative span and reads as just now.
            TimeSpan ago = DateTime.UtcNow - utc.Value.ToUniversalTime();
            if (ago < TimeSpan.FromMinutes(1))
            {
                return loc.Get("Moment_JustNow");
            }
            if (ago < TimeSpan.FromHours(1))
            {
                return loc.Format("Moment_MinutesAgo", (int)ago.TotalMinutes);
            }
            if (ago < TimeSpan.FromDays(1))
            {
                return loc.Format("Moment_HoursAgo", (int)ago.TotalHours);
            }
            return loc.Format("Moment_DaysAgo", (int)ago.TotalDays);
        }

        private static string Rounded(double value, Loc loc)
        {
            // One decimal below ten and none from ten up: 1.5 stays 1.5, and 12.4 becomes 12.
            return value.ToString(value >= 10 ? "0" : "0.0", loc.Culture);
        }
    }
}
