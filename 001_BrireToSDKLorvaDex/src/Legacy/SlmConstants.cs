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
    }
}
