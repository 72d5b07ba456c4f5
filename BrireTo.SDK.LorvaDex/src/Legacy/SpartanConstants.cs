namespace BrireTo.SDK.LorvaDex.Legacy
{
    /// <summary>
    /// Fixed sizes of the Spartan (730, 721/821) data model.
    /// </summary>
    public static class SpartanConstants
    {
        // Weightings A, C and Z.
        public const int NumWeightings = 3;
        // Ln percentiles LN1 to LN6.
        public const int NumLn = 6;
        // The 730's octave bands, 63 Hz to 16 kHz.
        public const int NumOba = 9;
        // The 821's 1/1 and 1/3 octave bins; the third-octave bins follow the full-octave bins
        // in the 48-bin array.
        public const int Num821OctaveBins = 12;
        public const int Num821ThirdBins = 36;
        // The overall data count one update a second, which is why overallCount is the run time.
        public const int OverallUpdatesPerSec = 1;
        public const int LnBinsPerdB = SlmConstants.LnBinsPerdB;
        public const float LnLowerdB = SlmConstants.LnLowerdB;
        public const float LnUpperdB = SlmConstants.LnUpperdB;
        // First 721/821 firmware whose measurement history carries Ln values and octave data.
        public const string X21MeasHistLnAvailableVersion = "1.200";
        public const string X21MeasHistObaAvailableVersion = "1.200";
        // Lowest block versions the overall section parser accepts: the struct versions the
        // present layouts (DeviceInfoSpartan_t, SysSettingsSpartan_t, ...) stand for.
        public const int DeviceInfoVersion = 3;
        public const int SystemSettingsVersion = 4;
        public const int MeasSettingsVersion = 3;
        public const int OverallDataVersion = 2;
        public const int ObaDataVersion = 1;
        public const int ExcdDataVersion = 1;
        public const int LnDataVersion = 1;
        public const int DailyDataVersion = 1;
        public const int ProfileDataVersion = 1;
        public const int RangeDataVersion = 1;
        public const int PrePostCalVersion = 2;
        // Floats in the profile and range blocks (OverallDataFileSpartan_t.profileData/rangeData).
        public const int ProfileGraphPoints = 120;
        public const int RangeDataSize = 65;
    }
}
