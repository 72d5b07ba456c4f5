using System;

namespace BrireTo.SDK.LorvaDex.Core
{
    public partial class LDConvert
    {
        /// <summary>
        /// Splits a count of seconds into days, hours, minutes and seconds.
        /// </summary>
        public static void SecondsToDDHHMMSS(float totalSeconds, ref int days, ref int hours, ref int mins, ref float seconds)
        {
            var whole = (long)Math.Floor(totalSeconds);
            days = (int)(whole / LDConstants.SecondsPerDay);
            hours = (int)(whole % LDConstants.SecondsPerDay / 3600);
            mins = (int)(whole % 3600 / 60);
            seconds = whole % 60 + (totalSeconds - whole);
        }

        /// <summary>
        /// The letters of a 1-based worksheet column: 1 is "A", 27 is "AA".
        /// </summary>
        public static string GetColumnAlpha(int col)
        {
            var s = string.Empty;
            for (; col > 0; col = (col - 1) / 26)
            {
                s = (char)('A' + (col - 1) % 26) + s;
            }
            return s;
        }

        /// <summary>
        /// A Unix time (seconds since LDConstants.Epoch) plus offsetSeconds, in the given format.
        /// </summary>
        public static string GetUnixTimeAsString(uint unixTime, int offsetSeconds, string format) =>
            LDConstants.Epoch.AddSeconds((double)unixTime + offsetSeconds).ToString(format);
    }

    public static class ExportExtensions
    {
        /// <summary>
        /// A Unix time (seconds since LDConstants.Epoch) as a DateTime.
        /// </summary>
        public static DateTime GetUnixTimeAsDateTime(this uint unixTime) => LDConstants.Epoch.AddSeconds(unixTime);

        /// <summary>
        /// A duration in seconds as "hh:mm:ss.f", with a leading "d." when it lasts a day or more.
        /// </summary>
        public static string SecondsToFormatedString(this float seconds) =>
            TimeSpan.FromSeconds(seconds).ToString(seconds >= LDConstants.SecondsPerDay ? @"d\.hh\:mm\:ss\.f" : @"hh\:mm\:ss\.f");

        /// <summary>
        /// A boxed number (float, decimal, int, long, or a number's text) as a double.
        /// </summary>
        public static double ToDouble(this object value) => Convert.ToDouble(value, System.Globalization.CultureInfo.InvariantCulture);
    }
}
