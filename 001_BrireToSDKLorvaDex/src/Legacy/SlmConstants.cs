using System;

namespace BrireTo.SDK.LorvaDex.Legacy
{
    /// <summary>
    /// Fixed sizes and defaults of the SLM data model.
    /// </summary>
    public static class SlmConstants
    {
        // Level distribution (Ln) table: 10 bins a dB from 20 to 140 dB by default.
        public const int LnBinsPerdB = 10;
        public const float LnLowerdB = 20f;
        public const float LnUpperdB = 140f;
        public const float LnMinPercent = 0.01f;
        public const float LnMaxPercent = 99.99f;
        public const int NumStatBins = 2000;
        public const int NumLnStatBins = NumStatBins + 2;

        // Ln tables of this version or older count whole dB bins.
        public const int LegacyLnTableVersion = 0;
        public const int NumLns = 6;
        public const int FullOctaveBins = 12;
        public const int ThirdOctaveBins = 36;
        public const int FullOctave = 1;
        public const int ThirdOctave = 3;
        public const int NumWeights = 3;
        public const int DoseChannels = 2;
        public const int NumMarkers = 10;
        public const int NumEventCounters = 5;
        public const int CalHists = 10;
        public const int CalTypes = 2;
        public const int MaxStructVersion = 100;
        public const int MaxDecaysPerPosition = 10;
        public const int NumRt60TimeSamples = 100;
        public const int NumCommunityNoise = 7;
        public const int WindDirStatsBins = 8;

        // The 16 compass points; every second one names a wind-direction statistics bin.
        public static readonly string[] WindDirs = { "N", "NNE", "NE", "ENE", "E", "ESE", "SE", "SSE", "S", "SSW", "SW", "WSW", "W", "WNW", "NW", "NNW" };

        /// <summary>
        /// Centre frequency (Hz) of third-octave bin n (0 = 6.3 Hz .. 35 = 20 kHz): 1 kHz times
        /// 10^((n - 22) / 10).
        /// </summary>
        public static double ThirdOctaveHz(int n) => 1000.0 * Math.Pow(10, (n - 22) / 10.0);

        // Nominal labels of the third-octave bins; full-octave bin n is third-octave bin 3n + 1.
        private static readonly string[] ThirdOctaveLabels =
        {
            "6.3", "8", "10", "12.5", "16", "20", "25", "31.5", "40", "50", "63", "80", "100", "125", "160", "200", "250", "315",
            "400", "500", "630", "800", "1k", "1.25k", "1.6k", "2k", "2.5k", "3.15k", "4k", "5k", "6.3k", "8k", "10k", "12.5k", "16k", "20k"
        };

        /// <summary>
        /// The label of band n of a full- or third-octave spectrum ("1k"), with " Hz" in the long
        /// form with units.
        /// </summary>
        public static string GetObaFrequencyLabel(ObaBandwidth band, int n, LabelFormat format = LabelFormat.SHORT, bool units = false)
        {
            var i = band == ObaBandwidth.Full ? n * 3 + 1 : n;
            var s = i >= 0 && i < ThirdOctaveLabels.Length ? ThirdOctaveLabels[i] : string.Empty;
            return format == LabelFormat.LONG_UNITS && units && s.Length > 0 ? s + " Hz" : s;
        }

        // Units of a wind direction by WindDirection setting.
        public static readonly string[] WindDirUnits = { "", "Compass", "°", "%", "V", "mil" };
    }
}
