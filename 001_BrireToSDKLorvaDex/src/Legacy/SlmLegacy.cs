using BrireTo.SDK.LorvaDex.Core;
using BrireTo.SDK.LorvaDex.Extension;

namespace BrireTo.SDK.LorvaDex.Legacy
{
    /// <summary>
    /// Labels of levels as the meters print them.
    /// </summary>
    public static partial class SlmLegacy
    {
        private static readonly string[] Weightings = { "A", "C", "Z" };
        private static readonly string[] Detectors = { "S", "F", "I" };

        /// <summary>
        /// The weighting letter and the detector letter (S, F or I; none for -1 or linear) put in
        /// {0} of the format and the suffix in {1}: (0, 1, "max") gives "LAFmax".
        /// </summary>
        public static string MakeLWeightDetectorString(int weighting, int detector, string suffix, string format = "L{0}{1}")
        {
            var w = weighting >= 0 && weighting < Weightings.Length ? Weightings[weighting] : string.Empty;
            var d = detector >= 0 && detector < Detectors.Length ? Detectors[detector] : string.Empty;
            return string.Format(format, w + d, suffix);
        }

        /// <summary>
        /// The same label with the subscript in HTML: "L&lt;sub&gt;AFmax&lt;/sub&gt;".
        /// </summary>
        public static string MakeLWeightDetectorHTML(int weighting, int detector, string suffix)
        {
            return MakeLWeightDetectorString(weighting, detector, suffix, "L<sub>{0}{1}</sub>");
        }

        /// <summary>
        /// The preamplifier's model name ("PRM2103"; short: "2103"); none for a meter without a
        /// detachable one (the 730) or when no preamplifier was found.
        /// </summary>
        public static string GetPreampName(MeterType meterType, PreampType preamp, bool shortName)
        {
            if (meterType.Is730() || preamp == PreampType.None)
            {
                return string.Empty;
            }

            var name = preamp.ToString();
            return shortName && name.StartsWith("PRM") ? name.Substring(3) : name;
        }
    }
}
