using BrireTo.SDK.LorvaDex.Core;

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
        /// The preamp's name ("PRM831"); the long form adds "Preamplifier". None gives "".
        /// </summary>
        public static string GetPreampName(MeterType meterType, PreampType preamp, bool longName)
        {
            if (preamp == PreampType.None) return string.Empty;
            return longName ? preamp + " Preamplifier" : preamp.ToString();
        }
    }
}
