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
    /// The two weightings the measurement history compares, option A minus option B (its rows
    /// hold LCeq, LAeq and LCeq - LAeq), as the label helpers and under-range limits index them.
    /// </summary>
    public enum WeightingOption
    {
        Aweight = WeightingNdx.C,
        Bweight = WeightingNdx.A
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
    public enum SlmAvailableOptions : uint
    {
        Opt13OBA = PurchasedOption.ThirdOba,
        OptOBA = PurchasedOption.FullOba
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

namespace BrireTo.SDK.LorvaDex.Legacy
{
    /// <summary>
    /// Time-history sample period: 0 = off, then 100 ms, 500 ms, 1 s, 2 s, 5 s, 10 s, 30 s, 60 s.
    /// </summary>
    public enum TimeHistoryPeriod
    {
        Off = 0, Ms100, Ms500, S1, S2, S5, S10, S30, S60
    }

    /// <summary>
    /// A frequency setting: the broadband weightings, then the third-octave bands from 6.3 Hz
    /// to 20 kHz (band n of the spectra is Frequency n + 2).
    /// </summary>
    public enum Frequency
    {
        BAND_LIN = 0,
        BAND_A = 1,
        BAND_6_3, BAND_8, BAND_10, BAND_12_5, BAND_16, BAND_20, BAND_25, BAND_31_5, BAND_40, BAND_50,
        BAND_63, BAND_80, BAND_100, BAND_125, BAND_160, BAND_200, BAND_250, BAND_315, BAND_400, BAND_500,
        BAND_630, BAND_800, BAND_1K, BAND_1K25, BAND_1K6, BAND_2K, BAND_2K5, BAND_3K15, BAND_4K, BAND_5K,
        BAND_6K3, BAND_8K, BAND_10K, BAND_12K5, BAND_16K, BAND_20K,
        BAND_FULL_2ND = BAND_8
    }

    public enum HeaterState
    {
        Off = 0,
        On = 1,
        Auto = 2
    }

    /// <summary>
    /// The units a meter shows weather and position in.
    /// </summary>
    public enum UnitConversion
    {
        Metric = 0,
        English = 1
    }

    /// <summary>
    /// Random-incidence correction setting of the meter.
    /// </summary>
    public enum RandomCorrection
    {
        Off = 0, Rear, Side, Front, Diffuse, Windscreen, RearWindscreen, SideWindscreen, FrontWindscreen
    }

    /// <summary>
    /// Kinds of weather and position values (the pieces name several the same way).
    /// </summary>
    public enum UnitType
    {
        Temperature = 0,
        TEMPERATURE = Temperature,
        AmbientTemperature = Temperature,
        TemperatureUnits = Temperature,
        Humidity = 1,
        RelativeHumidity = Humidity,
        HumidityUnits = Humidity,
        Pressure = 2,
        Barometer = Pressure,
        BarometricPressure = Pressure,
        PressureUnits = Pressure,
        Wind = 3,
        HorizontalWindSpeed = Wind,
        SpeedUnits = Wind,
        Altitude = 4,
        Precipitation = 5,
        RainAccum = Precipitation,
        RainUnits = Precipitation,
        PrecipRate = 6,
        RainRate = PrecipRate,
        RainRateUnits = PrecipRate,
        Hail = 7,
        HailAccum = Hail,
        HailUnits = Hail,
        HailRate = 8,
        HailRateUnits = HailRate
    }

    public enum LabelFormat
    {
        SHORT = 0,
        LONG_UNITS = 1
    }
}
