using System;
using System.Reflection;
using BrireTo.SDK.LorvaDex.Core;
using BrireTo.SDK.LorvaDex.Legacy;

namespace BrireTo.SDK.LorvaDex.Extension
{
    public static class LevelExtensions
    {
        /// <summary>
        /// A linear squared level in dB; with limit, a value that is not positive gives the
        /// invalid level instead of minus infinity.
        /// </summary>
        public static float ToDecibels(this float value, bool limit) => (float)((double)value).ToDecibels(limit);

        /// <summary>
        /// The same in double precision (limited), also for a float given no limit argument.
        /// </summary>
        public static double ToDecibels(this double value, bool limit = true) =>
            value > 0.0 || !limit ? 10.0 * Math.Log10(value) : LDConstants.InvalidVal;

        public static double ToDecibels(this float value) => ((double)value).ToDecibels();

        /// <summary>
        /// A level in dB as its linear squared value: 80 dB gives 1e8.
        /// </summary>
        public static float ToLinearSquared(this float dB) => (float)Math.Pow(10.0, dB / 10.0);

        /// <summary>
        /// Whether a raw flag word carries every bit of the flag.
        /// </summary>
        public static bool HasFlag<T>(this uint value, T flag) where T : struct, Enum
        {
            var bits = Convert.ToUInt32(flag);
            return (value & bits) == bits;
        }

        /// <summary>
        /// Whether edit bands may offset this metric: the field's EditBandAdjustable attribute,
        /// else its enum's, else true.
        /// </summary>
        public static bool GetIsIsEditBandAdjustable<T>(this T value) where T : struct, Enum
        {
            return (typeof(T).GetField(value.ToString())?.GetCustomAttribute<EditBandAdjustableAttribute>()
                    ?? typeof(T).GetCustomAttribute<EditBandAdjustableAttribute>())?.Adjustable ?? true;
        }
    }
}
