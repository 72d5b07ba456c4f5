namespace BrireTo.SDK.LorvaDex.Core
{
    // Setting values as a Spartan meter stores them in its settings blocks.

    public enum FreqWeighting_t
    {
        FREQWT_A,
        FREQWT_C,
        FREQWT_Z
    }

    public enum DetectorSelect_t
    {
        DETECTOR_FAST,
        DETECTOR_SLOW,
        DETECTOR_LINEAR,
        DETECTOR_IMPULSE
    }

    public enum DoseMode_t
    {
        OFF,
        DOSE,
        DOSETWA
    }

    /// <summary>
    /// The first rate, 3 dB, is the plain offset rate.
    /// </summary>
    public enum ExchangeRateId_t
    {
        offset = 3,
        dose_ex_rate_4dB,
        dose_ex_rate_5dB,
        dose_ex_rate_6dB
    }

    public enum DosAlarmSrc_t
    {
        OFF,
        L1,
        L2,
        L3,
        L4
    }

    public enum DosAutoOff_t
    {
        OFF,
        MIN_5,
        MIN_15,
        MIN_30,
        MIN_60
    }

    public enum DateFormatSpartan_t
    {
    }

    public enum ContModeInterval_t
    {
        [DisplayString("GIDS_off")]
        OFF,
        MIN_15,
        MIN_30,
        HOUR_1,
        HOUR_24
    }

    public enum MinMaxSelect_t
    {
        MAX,
        MIN,
        BOTH
    }

    public enum DosTimeHistPeriod_t
    {
        DTH_PERIOD_1S,
        DTH_PERIOD_5S,
        DTH_PERIOD_15S,
        DTH_PERIOD_30S,
        DTH_PERIOD_60S
    }

    [System.Flags]
    public enum OptionsBank0Flags : uint
    {
        None = 0,
        IH = 1,
        COMMUNITY = 2
    }

    public enum PreampType
    {
        None,
        PRM2103,
        PRMLxT1,
        PRM831
    }

    /// <summary>
    /// The criterion preset a dosimeter follows.
    /// </summary>
    public enum DoseConfig
    {
    }

    public enum ColorScheme
    {
    }

    public enum MicModel
    {
    }

    /// <summary>
    /// Meters that share communication ports; one model occupies its category at a time.
    /// </summary>
    public enum MeterCategory
    {
    }
}
