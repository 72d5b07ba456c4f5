/*
 * Newtonsoft.Json converters. Two of them map an int or uint to text in both directions: a time of
 * day as "HH:mm:ss" and epoch seconds as a date. The other two only write: one gives a float's
 * shortest text, the other writes an invalid marker value as null. Their CanRead is false, so
 * reading falls back to the serializer's normal handling.
 */
using System;
using System.Globalization;
using Newtonsoft.Json;

namespace BrireTo.SDK.LorvaDex.Core
{
    /// <summary>
    /// Seconds of the day held as an int, shown as "HH:mm:ss".
    /// </summary>
    public class IntToHHMMSSJsonConverter : JsonConverter
    {
        public override bool CanConvert(Type objectType) => objectType == typeof(int) || objectType == typeof(uint);

        public override void WriteJson(JsonWriter writer, object value, JsonSerializer serializer)
        {
            var seconds = Convert.ToInt64(value);
            // For example, 3725 gives "01:02:05". Hours do not wrap at 24, so 90000 gives
            // "25:00:00".
            writer.WriteValue($"{seconds / 3600:00}:{seconds / 60 % 60:00}:{seconds % 60:00}");
        }

        public override object ReadJson(JsonReader reader, Type objectType, object existingValue, JsonSerializer serializer)
        {
            var parts = Convert.ToString(reader.Value, CultureInfo.InvariantCulture).Split(':');
            long seconds = 0;
            // Each part multiplies the running total by 60 before it is added. "01:02:05" gives
            // (1*60+2)*60+5 = 3725, and "02:05" gives 125. Text that is not a number makes
            // long.Parse throw.
            foreach (var part in parts)
                seconds = seconds * 60 + long.Parse(part, CultureInfo.InvariantCulture);
            // Converts the long to the int or uint being read; a value out of that type's range
            // throws OverflowException.
            return Convert.ChangeType(seconds, objectType);
        }
    }

    /// <summary>
    /// A date held as epoch seconds, shown as "yyyy-MM-dd".
    /// </summary>
    public class IntToYYYMMDDJsonConverter : JsonConverter
    {
        public override bool CanConvert(Type objectType) => objectType == typeof(int) || objectType == typeof(uint);

        public override void WriteJson(JsonWriter writer, object value, JsonSerializer serializer)
        {
            // The time of day is dropped, so a value that is not at midnight does not come back
            // unchanged.
            writer.WriteValue(LDConstants.Epoch.AddSeconds(Convert.ToInt64(value)).ToString("yyyy-MM-dd", CultureInfo.InvariantCulture));
        }

        public override object ReadJson(JsonReader reader, Type objectType, object existingValue, JsonSerializer serializer)
        {
            // AssumeUniversal alone would convert the parsed date to local time. Adding
            // AdjustToUniversal keeps it at midnight UTC.
            var date = DateTime.ParseExact(Convert.ToString(reader.Value, CultureInfo.InvariantCulture), "yyyy-MM-dd", CultureInfo.InvariantCulture, DateTimeStyles.AssumeUniversal | DateTimeStyles.AdjustToUniversal);
            return Convert.ChangeType((long)(date - LDConstants.Epoch).TotalSeconds, objectType);
        }
    }

    /// <summary>
    /// Writes a float with its own shortest digits, not those of the double it widens to.
    /// </summary>
    public class FloatJsonConverter : JsonConverter
    {
        public override bool CanConvert(Type objectType) => objectType == typeof(float);

        /// <summary>
        /// With reading switched off, the serializer reads floats itself, and ReadJson is never
        /// called.
        /// </summary>
        public override bool CanRead => false;

        public override void WriteJson(JsonWriter writer, object value, JsonSerializer serializer)
        {
            var f = (float)value;
            // JSON has no number form for NaN or infinity, so these values are written as null.
            if (float.IsNaN(f) || float.IsInfinity(f))
                writer.WriteNull();
            else
                writer.WriteRawValue(f.ToString("R", CultureInfo.InvariantCulture));
        }

        public override object ReadJson(JsonReader reader, Type objectType, object existingValue, JsonSerializer serializer)
            => throw new NotSupportedException();
    }

    /// <summary>
    /// Writes a number equal to the invalid marker, at float precision, as null.
    /// </summary>
    public class InvalidValueToNullConverter : JsonConverter
    {
        private readonly double _invalid;

        public InvalidValueToNullConverter(double invalid)
        {
            _invalid = invalid;
        }

        public override bool CanConvert(Type objectType) => objectType == typeof(float) || objectType == typeof(double);

        public override bool CanRead => false;

        public override void WriteJson(JsonWriter writer, object value, JsonSerializer serializer)
        {
            var d = Convert.ToDouble(value);
            // Both sides are compared at float precision, so a float field holding the marker
            // still matches the double marker, even though the two differ as doubles.
            if ((float)d == (float)_invalid)
                writer.WriteNull();
            else
                writer.WriteValue(value);
        }

        public override object ReadJson(JsonReader reader, Type objectType, object existingValue, JsonSerializer serializer)
            => throw new NotSupportedException();
    }
}
