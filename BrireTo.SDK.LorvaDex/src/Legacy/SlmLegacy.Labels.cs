using System;
using BrireTo.SDK.LorvaDex.Core;

namespace BrireTo.SDK.LorvaDex.Legacy
{
    /// <summary>
    /// The SLM record's label and value helpers.
    /// </summary>
    public static partial class SlmLegacy
    {
        private static readonly string[] WeightLetters = { "A", "C", "Z", "B" };
        private static readonly string[] DetectorLetters = { "F", "S", "", "I" };

        /// <summary>
        /// A level label built on format, whose {0} is the weighting and detector letters and {1}
        /// the suffix; e.g. "1/1 L{0}{1}" with "max " gives "1/1 LAFmax ".
        /// </summary>
        public static string MakeLWeightDetectorString(int weight, int detector, string suffix, string format)
        {
            var w = weight >= 0 && weight < WeightLetters.Length ? WeightLetters[weight] : string.Empty;
            var d = detector >= 0 && detector < DetectorLetters.Length ? DetectorLetters[detector] : string.Empty;
            return string.Format(format, w + d, suffix);
        }

        /// <summary>
        /// A stored level is valid when it is a number above the invalid marker.
        /// </summary>
        public static bool IsValid(float value) => !float.IsNaN(value) && !float.IsInfinity(value) && value > LDConstants.InvalidVal;
    }
}
