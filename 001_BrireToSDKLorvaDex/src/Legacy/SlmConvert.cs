using System;
using BrireTo.SDK.LorvaDex.Core;

namespace BrireTo.SDK.LorvaDex.Legacy
{
    /// <summary>
    /// Conversions of stored levels.
    /// </summary>
    public static partial class SlmConvert
    {
        /// <summary>
        /// 10·log10 of a linear squared level (energy or mean square); with limit, a value that is
        /// not positive gives the invalid level instead of minus infinity.
        /// </summary>
        public static float ToDecibels(float value, bool limit)
        {
            if (value > 0.0f || !limit)
            {
                return (float)(10.0 * Math.Log10(value));
            }

            return LDConstants.InvalidVal;
        }
    }
}
