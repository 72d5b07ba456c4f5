using BrireTo.SDK.LorvaDex.Core;
using BrireTo.SDK.LorvaDex.Extension;

namespace BrireTo.SDK.LorvaDex.Legacy
{
    /// <summary>
    /// Labels and names the SLM and Spartan records share.
    /// </summary>
    public static partial class SlmLegacy
    {
        /// <summary>
        /// A level label such as "LAF" + suffix: the weighting letter (0..3 => A, C, Z, B) and the
        /// detector letter (0..3 => F, S, none, I); a detector of -1 leaves it out.
        /// </summary>
        public static string MakeLWeightDetectorString(int weight, int detector, string suffix) =>
            MakeLWeightDetectorString(weight, detector, suffix, "L{0}{1}");

        /// <summary>
        /// The same label with the subscript in HTML: "L&lt;sub&gt;AFmax&lt;/sub&gt;".
        /// </summary>
        public static string MakeLWeightDetectorHTML(int weight, int detector, string suffix) =>
            MakeLWeightDetectorString(weight, detector, suffix, "L<sub>{0}{1}</sub>");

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
