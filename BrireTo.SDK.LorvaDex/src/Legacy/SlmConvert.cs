using System;
using BrireTo.SDK.LorvaDex.Core;

namespace BrireTo.SDK.LorvaDex.Legacy
{
    /// <summary>
    /// Conversions of the SLM record's raw values.
    /// </summary>
    public static class SlmConvert
    {
        /// <summary>
        /// A linear value in dB: 10 log10 for a mean-square (energy, "peaklike") value, 20 log10
        /// for an amplitude. Zero or less gives InvalidVal.
        /// </summary>
        public static float ToDecibels(float leq, bool peaklike = false)
        {
            if (!(leq > 0)) return LDConstants.InvalidVal;
            return (float)((peaklike ? 10 : 20) * Math.Log10(leq));
        }

        /// <summary>
        /// A volts-squared value in dB re. 1 V.
        /// </summary>
        public static float VsqTodB(float vsq) => ToDecibels(vsq, true);

        /// <summary>
        /// A metric weather or position value (°C, %RH, hPa, m/s, m, mm, mm/h, hits/cm², hits/cm²h)
        /// in the given units; humidity and invalid values stay as they are.
        /// </summary>
        public static float ConvertToPreferredUnits(UnitConversion units, UnitType type, float value)
        {
            if (units != UnitConversion.English || value <= LDConstants.InvalidVal) return value;
            switch (type)
            {
                case UnitType.Temperature: return value * 9f / 5f + 32f;
                case UnitType.Pressure: return value * 0.0295300f;
                case UnitType.Wind: return value * 2.2369363f;
                case UnitType.Altitude: return value * 3.2808399f;
                case UnitType.Precipitation:
                case UnitType.PrecipRate: return value / 25.4f;
                case UnitType.Hail:
                case UnitType.HailRate: return value * 6.4516f;
                default: return value;
            }
        }

        public static string GetPreferredUnits(UnitConversion units, UnitType type)
        {
            var en = units == UnitConversion.English;
            switch (type)
            {
                case UnitType.Temperature: return en ? "°F" : "°C";
                case UnitType.Humidity: return "%RH";
                case UnitType.Pressure: return en ? "inHg" : "hPa";
                case UnitType.Wind: return en ? "mph" : "m/s";
                case UnitType.Altitude: return en ? "ft" : "m";
                case UnitType.Precipitation: return en ? "in" : "mm";
                case UnitType.PrecipRate: return en ? "in/h" : "mm/h";
                case UnitType.Hail: return en ? "hits/in²" : "hits/cm²";
                default: return en ? "hits/in²h" : "hits/cm²h";
            }
        }

        /// <summary>
        /// A wind direction in degrees shown the meter's way: a compass point (text), degrees,
        /// mils, percent of a turn or volts (0 to 5 V); the text holds the shown value.
        /// </summary>
        public static float ConvertWindDirection(float degrees, WindDirection mode, ref string text)
        {
            if (degrees <= LDConstants.InvalidVal)
            {
                text = string.Empty;
                return degrees;
            }
            float value;
            switch (mode)
            {
                case WindDirection.Compass:
                    var n = SlmConstants.WindDirs.Length;
                    text = SlmConstants.WindDirs[(int)Math.Round(((degrees % 360) + 360) % 360 / (360.0 / n)) % n];
                    return degrees;
                case WindDirection.Mils: value = degrees * 6400f / 360f; break;
                case WindDirection.Percent: value = degrees * 100f / 360f; break;
                case WindDirection.Voltage: value = degrees * 5f / 360f; break;
                default: value = degrees; break;
            }
            text = value.ToString("F1");
            return value;
        }

        /// <summary>
        /// As above, also giving the units of the shown value.
        /// </summary>
        public static float ConvertWindDirection(float degrees, WindDirection mode, ref string text, ref string units)
        {
            units = SlmConstants.WindDirUnits[Math.Max(0, Math.Min((int)mode, SlmConstants.WindDirUnits.Length - 1))];
            return ConvertWindDirection(degrees, mode, ref text);
        }
    }
}
