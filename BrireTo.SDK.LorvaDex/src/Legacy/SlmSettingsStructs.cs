/*
 * Declares the byte layouts of the meter's settings blocks: one-field wrapper structs, one for
 * each kind of setting value, and three blocks built from them (measurement controls, system
 * settings, user preferences). Sequential layout with Pack 1 puts the fields in declaration order
 * with no padding, so each field lines up with the stored bytes only while the order and sizes
 * stay the same. Strings take fixed 32-byte ANSI slots, and arrays take fixed counts from
 * SlmConstants. DoseInfo_t is a plain per-channel form whose fields match the dose arrays of the
 * controls block.
 */
using System;
using System.Runtime.InteropServices;
using BrireTo.SDK.LorvaDex.Interface;

namespace BrireTo.SDK.LorvaDex.Legacy
{
    // A meter setting as the file stores it: the value in data. The string forms print their
    // text.

    [Serializable, StructLayout(LayoutKind.Sequential, Pack = 1)]
    public struct set_Int { public int data; }

    /// <summary>
    /// Same four-byte slot as set_Int; only the sign reading differs, so IntervalTime and the three
    /// time-history option words are read as unsigned.
    /// </summary>
    [Serializable, StructLayout(LayoutKind.Sequential, Pack = 1)]
    public struct set_UnsignedInt { public uint data; }

    [Serializable, StructLayout(LayoutKind.Sequential, Pack = 1)]
    public struct set_Float { public float data; }

    /// <summary>
    /// Holds an enumerated setting as its raw int with no enum type attached, so a stored value
    /// outside any enum still reads without error.
    /// </summary>
    [Serializable, StructLayout(LayoutKind.Sequential, Pack = 1)]
    public struct set_Enum { public int data; }

    /// <summary>
    /// Typed as GPSControl directly, so this slot's size in UserPreferences_t follows that enum's
    /// underlying type rather than a fixed four bytes.
    /// </summary>
    [Serializable, StructLayout(LayoutKind.Sequential, Pack = 1)]
    public struct set_GpsMode { public GPSControl data; }

    [Serializable, StructLayout(LayoutKind.Sequential, Pack = 1, CharSet = CharSet.Ansi)]
    public struct set_String
    {
        /// <summary>
        /// ByValTStr with SizeConst 32 fixes the slot at 32 bytes whatever the text length: when
        /// marshalled out, longer text is cut to leave room for its terminating null, and when
        /// marshalled in, the text ends at the first null.
        /// </summary>
        [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 32)] public string data;
        /// <summary>
        /// A struct that was never filled from bytes leaves data null; this returns an empty string
        /// instead, so callers can print any setting string without a null check.
        /// </summary>
        public override string ToString() => data ?? string.Empty;
    }

    /// <summary>
    /// The six Ln percentiles.
    /// </summary>
    [Serializable, StructLayout(LayoutKind.Sequential, Pack = 1)]
    public struct set_Percentiles { [MarshalAs(UnmanagedType.ByValArray, SizeConst = SlmConstants.NumLns)] public float[] data; }

    /// <summary>
    /// One value per band, with the count fixed by FullOctaveBins; the third-octave form below
    /// differs only in its count.
    /// </summary>
    [Serializable, StructLayout(LayoutKind.Sequential, Pack = 1)]
    public struct set_FullOctaveSpectrum { [MarshalAs(UnmanagedType.ByValArray, SizeConst = SlmConstants.FullOctaveBins)] public float[] data; }

    [Serializable, StructLayout(LayoutKind.Sequential, Pack = 1)]
    public struct set_ThirdOctaveSpectrum { [MarshalAs(UnmanagedType.ByValArray, SizeConst = SlmConstants.ThirdOctaveBins)] public float[] data; }

    /// <summary>
    /// Measurement setup (controls) block, followed in the file by a 16-byte setup name.
    /// </summary>
    [Serializable, StructLayout(LayoutKind.Sequential, Pack = 1)]
    public struct MeasControls_t : ISupportByteArrayConversion
    {
        /// <summary>
        /// Declaration order is byte order: inserting, removing or reordering any field here shifts
        /// every field after it and misreads the rest of the block.
        /// </summary>
        public set_Int InstrumentMode;
        public set_UnsignedInt IntervalTime;
        public set_Int SlmGain;
        public set_Int AudioCompression;
        public set_Int SlmFrequencyWeighting;
        public set_Int SlmPeakFrequencyWeighting;
        public set_Int SlmDetector;
        public set_Int IntegrationInput;
        public set_String OverallTitle;
        /// <summary>
        /// Each Dose array has DoseChannels entries, so a single index picks out one channel in all
        /// six of them.
        /// </summary>
        [MarshalAs(UnmanagedType.ByValArray, SizeConst = SlmConstants.DoseChannels)] public set_String[] DoseName;
        [MarshalAs(UnmanagedType.ByValArray, SizeConst = SlmConstants.DoseChannels)] public set_Int[] DoseThresholdEnable;
        [MarshalAs(UnmanagedType.ByValArray, SizeConst = SlmConstants.DoseChannels)] public set_Int[] DoseExRate;
        [MarshalAs(UnmanagedType.ByValArray, SizeConst = SlmConstants.DoseChannels)] public set_Float[] DoseThreshold;
        [MarshalAs(UnmanagedType.ByValArray, SizeConst = SlmConstants.DoseChannels)] public set_Float[] DoseCriterionLevel;
        [MarshalAs(UnmanagedType.ByValArray, SizeConst = SlmConstants.DoseChannels)] public set_Float[] DoseCriterionTime;
        /// <summary>
        /// EventLevel has NumEventCounters floats, and MarkerNames has NumMarkers names of 32 bytes
        /// each.
        /// </summary>
        [MarshalAs(UnmanagedType.ByValArray, SizeConst = SlmConstants.NumEventCounters)] public set_Float[] EventLevel;
        [MarshalAs(UnmanagedType.ByValArray, SizeConst = SlmConstants.NumMarkers)] public set_String[] MarkerNames;
        public set_Int ObaBandwidth;
        public set_Int ObaRange;
        public set_Int ObaWeighting;
        public set_Int ObaMaxSpectrumMode;
        public set_Int SpectralLnMode;
        public set_Percentiles Percentiles;
        public set_Int TimeHistoryEnable;
        public set_Int TimeHistoryPeriod;
        /// <summary>
        /// Three unsigned option words sit back to back; their bits are not named in this block.
        /// </summary>
        public set_UnsignedInt TimeHistoryOptions1;
        public set_UnsignedInt TimeHistoryOptions2;
        public set_UnsignedInt TimeHistoryOptions3;
        public set_Int MeasurementHistoryEnable;
        public set_Int MeasurementCounter;
        public set_Int ExceedanceHistoryEnable;
        public set_Int ExceedanceTimeHistoryEnable;
        public set_Int ExceedanceSpectralTimeHistoryEnable;
        public set_Int ExceedanceTimeHistoryPeriod;
        public set_Int EventTHCount;
        public set_Int EventTHPreCount;
        public set_Int DayTime;
        public set_Int EveningTime;
        public set_Int NightTime;
        public set_Float EveningPenalty;
        public set_Float NightPenalty;
        public set_Int SaveMsmtAudioSnapshot;
        public set_Int MsmtAudioSnapshotPeriod;
        public set_Int SaveExcdAudioSnapshot;
        public set_Int ExcdAudioSnapshotPeriod;
        public set_Int ExcdAudioSnapshotPreTriggerPeriod;
        public set_Float WindScale;
        public set_Int WindUnits;
        public set_Int WindDirection;
        public set_Float WindThreshold;
        public set_Float WindExcdLevel;
        public set_Float WindHysteresis;
        public set_Int WindPause;
        public set_Float ADC1Scale;
        public set_Float ADC1Offset;
        public set_String ADC1Units;
        public set_String ADC1Description;
        public set_Float ADC2Scale;
        public set_Float ADC2Offset;
        public set_String ADC2Units;
        public set_String ADC2Description;
        public set_Int EnableWeather;
        public set_Int ExitTime;
        public set_Int LowestFrequency;
        public set_Int HighestFrequency;
        /// <summary>
        /// The RT60 settings are kept as plain ints and floats, so no Rt60 enum type is checked at
        /// this point.
        /// </summary>
        public set_Int RT60_NoiseType;
        public set_Float RT60_NoiseAttenuation;
        public set_Int RT60_Method;
        public set_Int RT60_TriggerSource;
        public set_Float RT60_TriggerLevel;
        public set_Int RT60_Bandwidth;
        public set_Int RT60_BuildTime;
        public set_Int RT60_RunTime;
        public set_Int RT60_RunCount;
        public set_Int RT60_ByTimeSamplePeriod;
        public set_Int RT60_SaveAverageTimeSeries;
        public set_Int RT60_SaveAllTimeSeries;
        public set_Int FFT_WindowType;
        public set_Int FFT_FreqSpan;
        public set_Int FFT_NumLines;
        public set_Int FFT_RunMode;
        public set_Int Tonality_1996_2;
        public set_Int ToneSeekDelta;
        public set_Int RegressionSpan;
        public set_Int RunTimer;
        public set_Int VaisalaHeaterState;
        public set_Int VaisalaHeaterEnaTime;
        public set_Int VaisalaHeaterDisTime;
        public set_Int MeasAlertTriggerSource;
        public set_Float MeasAlertTriggerLevel;
    }

    /// <summary>
    /// System settings block: the transducer (direct input) and the factory calibrations.
    /// </summary>
    [Serializable, StructLayout(LayoutKind.Sequential, Pack = 1)]
    public struct SystemSettings_t : ISupportByteArrayConversion
    {
        public set_Int XducerEnable;
        public set_Int XducerUnits;
        public set_String XducerUnitsCustom;
        public set_Float XducerSensitivity;
        /// <summary>
        /// These four factory calibrations are bare floats, not set_Float wrappers; with Pack 1 a
        /// set_Float is just its float, so both forms take four bytes and the layout is the same
        /// either way.
        /// </summary>
        public float VoltageCalibration;
        public float RangeCalibration;
        public float ObaLowRangeCalibration;
        public float GainCalibration;
    }

    /// <summary>
    /// User preferences block: display formats, options the user enabled, GPS, units and the
    /// reference spectra.
    /// </summary>
    [Serializable, StructLayout(LayoutKind.Sequential, Pack = 1)]
    public struct UserPreferences_t : ISupportByteArrayConversion
    {
        public set_Int DateFormat;
        public set_Int DecimalFormat;
        public set_Int Language;
        public set_Int TaktMetricEnable;
        public set_GpsMode GPSMode;
        public set_Int UnitsSystem;
        public set_Int RICorrection;
        public set_UnsignedInt OptionsMask;
        public set_Int FftUserXducerUnits;
        /// <summary>
        /// Four full-octave spectra come first, then four third-octave spectra, and then their
        /// eight names in that same order, each in a 32-byte slot.
        /// </summary>
        public set_FullOctaveSpectrum FullOctaveReferenceSpectra1;
        public set_FullOctaveSpectrum FullOctaveReferenceSpectra2;
        public set_FullOctaveSpectrum FullOctaveReferenceSpectra3;
        public set_FullOctaveSpectrum FullOctaveReferenceSpectra4;
        public set_ThirdOctaveSpectrum ThirdOctaveReferenceSpectra1;
        public set_ThirdOctaveSpectrum ThirdOctaveReferenceSpectra2;
        public set_ThirdOctaveSpectrum ThirdOctaveReferenceSpectra3;
        public set_ThirdOctaveSpectrum ThirdOctaveReferenceSpectra4;
        public set_String FullOctaveReferenceSpectra1Name;
        public set_String FullOctaveReferenceSpectra2Name;
        public set_String FullOctaveReferenceSpectra3Name;
        public set_String FullOctaveReferenceSpectra4Name;
        public set_String ThirdOctaveReferenceSpectra1Name;
        public set_String ThirdOctaveReferenceSpectra2Name;
        public set_String ThirdOctaveReferenceSpectra3Name;
        public set_String ThirdOctaveReferenceSpectra4Name;
    }

    /// <summary>
    /// The dose settings of one dose channel.
    /// </summary>
    [Serializable]
    public struct DoseInfo_t
    {
        /// <summary>
        /// Holds one channel's values from DoseName, DoseThresholdEnable, DoseExRate,
        /// DoseThreshold, DoseCriterionLevel and DoseCriterionTime. The types are narrower: a bool
        /// for the enable flag and a byte for exchRate. Unlike the blocks above, it has no layout
        /// or MarshalAs attributes, so its string has no fixed size.
        /// </summary>
        public string doseName;
        public bool threshEnable;
        public byte exchRate;
        public float threshold;
        public float critLevel;
        public float critDuration;
    }
}
