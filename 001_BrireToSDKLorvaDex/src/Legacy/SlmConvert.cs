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
        /// A linear value in dB: 10 log10 for a mean-square (energy) value, 20 log10 for an
        /// amplitude. Zero or less gives InvalidVal.
        /// </summary>
        public static float ToDecibels(float value, bool squared = false)
        {
            if (!(value > 0)) return LDConstants.InvalidVal;
            return (float)((squared ? 10 : 20) * Math.Log10(value));
        }

        /// <summary>
        /// A volts-squared value in dB re. 1 V.
        /// </summary>
        public static float VsqTodB(float vsq) => ToDecibels(vsq, true);
    }
}
