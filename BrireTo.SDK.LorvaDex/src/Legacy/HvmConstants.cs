namespace BrireTo.SDK.LorvaDex.Legacy
{
    /// <summary>
    /// Fixed values of the HVM data model.
    /// </summary>
    public static class HvmConstants
    {
        /// <summary>
        /// Workbook tab names: the time history, then the octave band tabs of the x, y and z axes
        /// and of their sum. No name contains another, since tabs are found by name.
        /// </summary>
        public static readonly string[] TabNames = { "Time History", "OBA x-axis", "OBA y-axis", "OBA z-axis", "OBA Sum" };

        // Unit conversion: standard gravity in m/s² and in ft/s², inches per metre.
        public const double GravityMps2 = 9.80665;
        public const double GravityFps2 = 32.174;
        public const double InchesPerMetre = 39.3701;
        public const double CmPerMetre = 100.0;

        /// <summary>The largest magnitude a converted reading can hold; readings the meter marks
        /// as overloaded (1.842e9 m/s² and above) are kept unconverted, so above it.</summary>
        public const double MaxReading = 1e9;

        // dB references of ReferenceLevel.R10e_6 and R10e_5, in m/s².
        public const double DbReference6 = 1e-6;
        public const double DbReference5 = 1e-5;
    }
}
