using System;

namespace BrireTo.SDK.LorvaDex.Legacy
{
    /// <summary>
    /// Frequency weighting as the meter's controls index it (0..3 => A, C, Z, B).
    /// </summary>
    public enum WeightingNdx : byte
    {
        A = 0,
        C = 1,
        Z = 2,
        B = 3,
        C_weighting = C
    }

    /// <summary>
    /// Detector as the meter's controls index it (0..3 => Fast, Slow, Unweighted, Impulse).
    /// </summary>
    public enum DetectorNdx : byte
    {
        Fast = 0,
        Slow = 1,
        Unweighted = 2,
        Impulse = 3
    }

    /// <summary>
    /// RMS weighting of a record; the Weight_* names are another spelling of the same values.
    /// </summary>
    public enum RmsWeightId
    {
        A = 0,
        C = 1,
        Z = 2,
        Cal = 3,
        Weight_A = A,
        Weight_C = C,
        Weight_Z = Z
    }

    /// <summary>
    /// Peak weighting of a record; Off reads the A-weighted set.
    /// </summary>
    public enum PeakWeightId
    {
        A = 0,
        C = 1,
        Z = 2,
        Off = 3,
        Weight_A = A,
        Weight_C = C,
        Weight_Z = Z
    }

    public enum DetectorId
    {
        Fast = 0,
        Slow = 1,
        Impulse = 2,
        Detector_Fast = Fast,
        Detector_Slow = Slow,
        Detector_Impulse = Impulse
    }

    /// <summary>
    /// Linear integration (also named LinearAveraging, Static) averages from the start; the
    /// exponential one (Exposure) follows the detector.
    /// </summary>
    public enum IntegrationMethod : byte
    {
        Linear = 0,
        LinearAveraging = Linear,
        LinearIntegrationType = Linear,
        Static = Linear,
        Exponential = 1,
        Exposure = Exponential
    }

    public enum InstrumentMode : byte
    {
        Slm = 0,
        Survey = Slm,
        OneThirdOctaveSpectrum = 1,
        MEASUREMENT_HISTORY = 2,
        FFT = 3,
        Fft = FFT,
        RT60 = 4,
        Rt60 = RT60
    }

    /// <summary>
    /// Which octave-band spectra a record holds; each piece spells the values its own way.
    /// </summary>
    public enum ObaBandwidth : byte
    {
        None = 0,
        Full = 1,
        FullOctave = Full,
        FULL_OCT = Full,
        ObaBandWidth_1_1 = Full,
        Third = 2,
        ThirdOctave = Third,
        THIRD_OCT = Third,
        ObaBandWidth_1_3 = Third,
        Both = 3,
        BothOctaves = Both,
        COMBINED = Both,
        FULL_AND_THIRD = Both,
        ObaBandWidth_Both = Both,
        AllOBABands = Both
    }

    public enum ObaRange : byte
    {
        Normal = 0,
        High = 1
    }

    /// <summary>
    /// Bits of a record's PurOptions (purchased options). The enums below name the same bits in
    /// the spellings of the pieces that test them.
    /// </summary>
    [Flags]
    public enum PurchasedOption : uint
    {
        None = 0,
        ThirdOba = 0x01,
        FullOba = 0x02,
        Dose = 0x04,
        Gps = 0x08,
        Event = 0x10,
        Log = 0x20,
        Log1s = 0x40,
        Fft = 0x80,
        Weather = 0x200,
        BroadbandCorrection = 0x400,
        CartMode = 0x800,
        Tonality = 0x1000
    }

    [Flags]
    public enum PurOptions : uint
    {
        ThirdOctaveBinary = PurchasedOption.ThirdOba,
        ObaBinary = PurchasedOption.FullOba
    }

    [Flags]
    public enum PurchaseOption : uint
    {
        LDSLM_PURCH_BIT0_FULLOBA = PurchasedOption.FullOba,
        LDSLM_PURCH_BIT1_OBA = PurchasedOption.ThirdOba,
        LDSLM_PURCH_BIT9_WEATHER = PurchasedOption.Weather,
        LDSLM_PURCH_BIT11_CART_MODE = PurchasedOption.CartMode
    }

    [Flags]
    public enum OptionByte1 : uint
    {
        ThirdOctaveSpec = PurchasedOption.ThirdOba,
        FullOctaveSpec = PurchasedOption.FullOba,
        AudioDose = PurchasedOption.Dose,
        GpsOption = PurchasedOption.Gps,
        Weather = PurchasedOption.Weather
    }

    [Flags]
    public enum PurchasedOptionFlags : uint
    {
        ThirdSpectra = PurchasedOption.ThirdOba,
        SpectraOption = PurchasedOption.FullOba,
        DoseOption = PurchasedOption.Dose,
        GpsInstalled = PurchasedOption.Gps,
        Weather = PurchasedOption.Weather,
        ExceedanceTonality = PurchasedOption.Tonality
    }

    [Flags]
    public enum DeviceCapabilities : uint
    {
        OBA_THIRD_OCTAVE = PurchasedOption.ThirdOba,
        OBA_FULL_OCTAVE = PurchasedOption.FullOba,
        NT_GPS_ENABLE = PurchasedOption.Gps,
        USA_BROADBAND_CORRECTION_ENABLE = PurchasedOption.BroadbandCorrection
    }

    public enum WeatherEnable : byte
    {
        WeatherOff = 0,
        None = WeatherOff,
        Disable = WeatherOff,
        WeatherNew = 1,
        WEATHER_ENABLE_VAISALA = WeatherNew,
        Indoor = 2,
        ZendoUpgrade = 3
    }

    public enum WindDirection : byte
    {
        NoDirection = 0,
        Compass = 1,
        WindDirCompass = Compass,
        Angle = 2,
        WindDirDegrees = Angle,
        Percent = 3,
        WindDirPercent = Percent,
        Voltage = 4,
        WindDirVolts = Voltage,
        Mils = 5
    }

    public enum GPSControl : byte
    {
        DISABLED = 0,
        GPSCtl_Off = DISABLED,
        Enabled = 1
    }

    public enum GpsMode : byte
    {
        Off = 0,
        On = 1
    }
}
