using System;
using BrireTo.SDK.LorvaDex.Legacy;

namespace BrireTo.SDK.TelvoTec
{
    /// <summary>
    /// Conversions of the frequency analyser's levels.
    /// </summary>
    public static class FftCore
    {
        /// <summary>
        /// The function that turns a mean-square level into the units the record shows, chosen
        /// by a transducer units word whose upper 16 bits are how values are shown (VsqConvert:
        /// as is, or 10 log in dB); units below zero take the record's transducer units.
        /// </summary>
        public static Func<float, float> GenerateUnitsConversionFunc(SlmRecord rec, int units)
        {
            var u = units < 0 ? rec.XducerUnits : units;
            if ((VsqConvert)(u >> 16) == VsqConvert.Dbx10) return v => SlmConvert.ToDecibels(v, true);
            return v => v;
        }
    }
}
