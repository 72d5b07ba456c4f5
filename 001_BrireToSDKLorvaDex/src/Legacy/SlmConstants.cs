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
    }
}
