/*
 * Holds the record's settings as settable properties: each setup block with its version and struct
 * size, the transducer and factory calibration values, user preferences, measurement controls,
 * other data blocks, and the histories. Arrays start zero-filled at fixed sizes and names start
 * empty, so reading them before anything is assigned gives no null. The histories are get-only and
 * created with the record, so callers change their contents but cannot replace them. The last few
 * methods turn weighting and detector indices into the record's ids, with a fallback for any value
 * they do not match.
 */
using System;
using System.Collections.Generic;
using BrireTo.SDK.LorvaDex.Core;

namespace BrireTo.SDK.LorvaDex.Legacy
{
    /// <summary>
    /// The settings and histories the translator fills from the record's blocks.
    /// </summary>
    public partial class SlmRecord
    {
        #region Setup blocks

        public MeasControls_t MeasProperties { get; set; }
        public int MeasPropsVersion { get; set; }
        public int MeasPropsStructSize { get; set; }
        public SystemSettings_t SysProperties { get; set; }
        public int SysPropsVersion { get; set; }
        public int SysPropsStructSize { get; set; }
        public UserPreferences_t UserProperties { get; set; }
        public int UserPropsVersion { get; set; }
        public int UserPropsStructSize { get; set; }

        // System settings: the transducer (direct input) and factory calibrations.
        public bool XducerEnable { get; set; }
        public int XducerUnits { get; set; }
        public string XducerUnitsCustom { get; set; }
        public float XducerSensitivity { get; set; }
        public float VoltageCalibration { get; set; }
        public float RangeCalibration { get; set; }
        public float ObaLowRangeCalibration { get; set; }
        public float GainCalibration { get; set; }

        // User preferences.
        public int DateFormat { get; set; }
        public int DecimalFormat { get; set; }
        public GPSControl GPSControl { get; set; }
        /// <summary>
        /// Units reads and writes this same value, so setting either one changes both; the unit
        /// lookups and conversions in the report code read Units.
        /// </summary>
        public UnitConversion UnitsSystem { get; set; }

        /// <summary>
        /// The units weather and position are shown in (the preferences' units system).
        /// </summary>
        public UnitConversion Units { get => UnitsSystem; set => UnitsSystem = value; }
        public RandomCorrection RICorrection { get; set; }
        /// <summary>
        /// Four full-octave and four third-octave reference spectra, each sized by its bin count
        /// and paired with a name further down that starts as an empty string.
        /// </summary>
        public float[] FullOctaveReferenceSpectra1 { get; set; } = new float[SlmConstants.FullOctaveBins];
        public float[] FullOctaveReferenceSpectra2 { get; set; } = new float[SlmConstants.FullOctaveBins];
        public float[] FullOctaveReferenceSpectra3 { get; set; } = new float[SlmConstants.FullOctaveBins];
        public float[] FullOctaveReferenceSpectra4 { get; set; } = new float[SlmConstants.FullOctaveBins];
        public float[] ThirdOctaveReferenceSpectra1 { get; set; } = new float[SlmConstants.ThirdOctaveBins];
        public float[] ThirdOctaveReferenceSpectra2 { get; set; } = new float[SlmConstants.ThirdOctaveBins];
        public float[] ThirdOctaveReferenceSpectra3 { get; set; } = new float[SlmConstants.ThirdOctaveBins];
        public float[] ThirdOctaveReferenceSpectra4 { get; set; } = new float[SlmConstants.ThirdOctaveBins];
        public string FullOctaveReferenceSpectra1Name { get; set; } = string.Empty;
        public string FullOctaveReferenceSpectra2Name { get; set; } = string.Empty;
        public string FullOctaveReferenceSpectra3Name { get; set; } = string.Empty;
        public string FullOctaveReferenceSpectra4Name { get; set; } = string.Empty;
        public string ThirdOctaveReferenceSpectra1Name { get; set; } = string.Empty;
        public string ThirdOctaveReferenceSpectra2Name { get; set; } = string.Empty;
        public string ThirdOctaveReferenceSpectra3Name { get; set; } = string.Empty;
        public string ThirdOctaveReferenceSpectra4Name { get; set; } = string.Empty;

        // Measurement controls.
        public uint MeasurementPeriod { get; set; }
        public int AudioCompression { get; set; }
        /// <summary>
        /// Dose and TWA both have one slot per dose channel. MarkerNames starts with null entries,
        /// not empty strings.
        /// </summary>
        public DoseInfo_t[] Dose { get; set; } = new DoseInfo_t[SlmConstants.DoseChannels];
        public float[] TWA { get; set; } = new float[SlmConstants.DoseChannels];
        public string[] MarkerNames { get; set; } = new string[SlmConstants.NumMarkers];
        /// <summary>
        /// GetTimeHistorySamplePeriod uses this value's integer as an index into its seconds table;
        /// for example, 3 gives 1 s, and anything outside 0 to 8 gives 0.
        /// </summary>
        public TimeHistoryPeriod SamplePeriod { get; set; }
        public int ObaMaxSpectra { get; set; }
        public int MeasSpectralLn { get; set; }
        public bool MeasSnapShotEnable { get; set; }
        public int MeasSnapShotPeriod { get; set; }
        public bool EnableExceedAudioSnapshot { get; set; }
        public int ExcSnapShotPeriod { get; set; }
        public int SnapShotPreTrig { get; set; }
        public int ExcdTHSpectra { get; set; }
        public TimeHistoryPeriod ExcdTHPeriod { get; set; }
        public int ExcdTHCount { get; set; }
        public int ExcdTHPreCount { get; set; }
        public float WindScale { get; set; }
        public int WindUnits { get; set; }
        public WindDirection WindDirection { get; set; }
        public float WindThreshold { get; set; }
        public float WindExcdLevel { get; set; }
        public float WindHysteresis { get; set; }
        public int WindPause { get; set; }
        public float ADC1Scale { get; set; }
        public float ADC1Offset { get; set; }
        public string ADC1Units { get; set; }
        public string ADC1Description { get; set; }
        public float ADC2Scale { get; set; }
        public float ADC2Offset { get; set; }
        public string ADC2Units { get; set; }
        public string ADC2Description { get; set; }
        public WeatherEnable WeatherOption { get; set; }
        public int ExitTime { get; set; }
        public Frequency LoBand { get; set; }
        public Frequency HiBand { get; set; }
        public Rt60NoiseType Rt60NoiseType { get; set; }
        public float Rt60Attenuation { get; set; }
        /// <summary>
        /// OverallLevel reads as "By Level" and any other value as "By Time"; with withMethod set,
        /// this text is appended to the T20, T30 and EDT column names.
        /// </summary>
        public Rt60Method Rt60TriggerMethod { get; set; }
        /// <summary>
        /// BAND_LIN and BAND_A print as "Lin" and "A". Any other value, minus 2, is used as a
        /// third-octave label index.
        /// </summary>
        public Frequency Rt60TriggerSource { get; set; }
        public float Rt60TriggerLevel { get; set; }
        /// <summary>
        /// With FullOctave, RT60 result bin n is read as third-octave bin 3n+1 for its frequency
        /// and label; for example, bin 2 becomes bin 7.
        /// </summary>
        public Rt60Bandwidth Rt60Bandwidth { get; set; }
        public int Rt60BuildTime { get; set; }
        /// <summary>
        /// The grade setting is the full 120 s method only when this is Seconds60 and Rt60RunCount
        /// is at least 2; otherwise it is the 3-second method.
        /// </summary>
        public Rt60RunTime Rt60RunTime { get; set; }
        public int Rt60RunCount { get; set; }
        /// <summary>
        /// Used as an index into Rt60PeriodSeconds, with out-of-range values falling back to 0.01
        /// s; for example, 2 gives 0.05 s, which GetRT60SamplePeriodAsString shows as "50".
        /// </summary>
        public Rt60SamplePeriod Rt60SamplePeriod { get; set; }
        public int Rt60SaveAverage { get; set; }
        public int Rt60SaveAll { get; set; }
        public FftWindow FftWindow { get; set; }
        public FftFrequencySpan FftFreqSpan { get; set; }
        public FftLines FftLines { get; set; }
        public FftRunMode FftRunMode { get; set; }
        public FftTonalityStandard FftTonality { get; set; }
        /// <summary>
        /// By1dB gives a 1 dB step, and any other value gives 2 dB.
        /// </summary>
        public FftToneSeekDelta ToneSeekDelta { get; set; }
        /// <summary>
        /// The enum's integer is multiplied by 0.5, so a value of 3 gives a range of 1.5.
        /// </summary>
        public FftRegressionRange RegressionRange { get; set; }
        public int RunTimer { get; set; }
        public int MeasHistEnabled { get; set; }
        public int MeasCounts { get; set; }
        public HeaterState VaisalaHeaterState { get; set; }
        public int VaisalaHeaterEnaTime { get; set; }
        public int VaisalaHeaterDisTime { get; set; }
        public int MeasAlertTriggerSource { get; set; }
        public float MeasAlertTriggerLevel { get; set; }

        #endregion

        #region Other blocks

        public CalHistory_t OldCalData { get; set; }
        public Gps_t GPSData { get; set; }
        public WeatherData_t Weather { get; set; }
        public EnvPreampInfo_t EnvPreampInfo { get; set; }
        public EnvPreampData_t EnvPreampData { get; set; }
        public SystemMetrics_t SystemMetrics { get; set; }
        public List<EventTriggerConfig_t> EventTriggers { get; } = new List<EventTriggerConfig_t>();
        /// <summary>
        /// IsSpectralLnAvailable needs both NumOBA above zero and SpectralLns to have at least one
        /// band row.
        /// </summary>
        public int NumOBA { get; set; }
        /// <summary>
        /// Starts with no band rows, so CalcLn returns InvalidVal for any band until an array is
        /// assigned.
        /// </summary>
        public int[,] SpectralLns { get; set; } = new int[0, SlmConstants.NumStatBins];
        public int NFWeighting { get; set; } = -1;

        #endregion

        #region Histories

        /// <summary>
        /// Event indices are the keys UpdateDecaysWithMetaData matches against, so reordering
        /// Events changes which decay each metadata entry applies to.
        /// </summary>
        public List<IntervalInfo> Intervals { get; } = new List<IntervalInfo>();
        public List<EventInfo> Events { get; } = new List<EventInfo>();
        public SessionLog SessionLog { get; } = new SessionLog();
        public TimeHistoryManager THMngr { get; } = new TimeHistoryManager();
        public TimeHistoryOptions TimeHistOptions { get; } = new TimeHistoryOptions();
        public bool TimeHistoryTruncated { get; set; }
        /// <summary>
        /// Tonality counts as available when either the overall FFT or any history entry holds
        /// tones.
        /// </summary>
        public MeasureFft FftOverall { get; } = new MeasureFft();
        public List<MeasureFft> FftHistory { get; } = new List<MeasureFft>();
        /// <summary>
        /// Rt60CalcData writes the ensemble average into P1.Rx.T2 (counts, positions and averaged
        /// rows), and the GetRT60 workbook readers read it back from there.
        /// </summary>
        public Rt60Point P1 { get; } = new Rt60Point();

        #endregion

        #region Settings as the record's ids

        /// <summary>
        /// Only C and Z are matched, so A and any unmatched index map to A.
        /// </summary>
        public RmsWeightId GetRmsWeightId(WeightingNdx w) => w switch
        {
            WeightingNdx.C => RmsWeightId.C,
            WeightingNdx.Z => RmsWeightId.Z,
            _ => RmsWeightId.A
        };

        /// <summary>
        /// Any index not matched here maps to Off, which GetPeakWeightString prints as "Off".
        /// </summary>
        public PeakWeightId GetPeakWeightId(WeightingNdx w) => w switch
        {
            WeightingNdx.A => PeakWeightId.A,
            WeightingNdx.C => PeakWeightId.C,
            WeightingNdx.Z => PeakWeightId.Z,
            _ => PeakWeightId.Off
        };

        /// <summary>
        /// Slow and Impulse are matched, and every other index maps to Fast.
        /// </summary>
        public DetectorId GetDetectorId(DetectorNdx d) => d switch
        {
            DetectorNdx.Slow => DetectorId.Slow,
            DetectorNdx.Impulse => DetectorId.Impulse,
            _ => DetectorId.Fast
        };

        /// <summary>
        /// True for both M831 and M831C, while Is831C is true only for M831C.
        /// </summary>
        public bool Is831() => MeterType == MeterType.M831 || MeterType == MeterType.M831C;

        public bool Is831C() => MeterType == MeterType.M831C;

        #endregion
    }
}
