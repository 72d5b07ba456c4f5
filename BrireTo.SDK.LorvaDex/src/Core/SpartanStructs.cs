using System;
using System.Runtime.InteropServices;
using BrireTo.SDK.LorvaDex.Interface;

namespace BrireTo.SDK.LorvaDex.Core
{
    /// <summary>
    /// One level with its max and min and the epoch seconds at which they occurred.
    /// </summary>
    [Serializable]
    public struct LevelTs_t : ISupportByteArrayConversion
    {
        public float level;
        public float max;
        public uint tmax;
        public float min;
        public uint tmin;
        public float dose;
    }

    /// <summary>
    /// The levels of one frequency weighting under each detector.
    /// </summary>
    [Serializable]
    public struct DetectorTs_t : ISupportByteArrayConversion
    {
        public LevelTs_t linear;
        public LevelTs_t slow;
        public LevelTs_t fast;
        public LevelTs_t impulse;
        public LevelTs_t peak;
    }

    /// <summary>
    /// Running time-weighted average of one dosimeter: level is the linear mean, time the
    /// seconds averaged, count the overall updates; dose and dosefract hold the high and low 32
    /// bits of the weighted sum.
    /// </summary>
    [Serializable]
    public struct Twa_t : ISupportByteArrayConversion
    {
        public float level;
        public float time;
        public int count;
        public uint dose;
        public uint dosefract;
    }

    [Serializable]
    public struct ObaData48Bins_t : ISupportByteArrayConversion
    {
        [MarshalAs(UnmanagedType.ByValArray, SizeConst = 48)]
        public DetectorTs_t[] oba;
    }

    /// <summary>
    /// Count and total seconds of one exceedance level.
    /// </summary>
    [Serializable]
    public struct ExcdSpartan_t : ISupportByteArrayConversion
    {
        public uint count;
        public uint duration;
    }

    /// <summary>
    /// Exceedances of SPL1, SPL2 and PEAK1 to PEAK3, in that order.
    /// </summary>
    [Serializable]
    public struct ExcdDataSpartan_t : ISupportByteArrayConversion
    {
        [MarshalAs(UnmanagedType.ByValArray, SizeConst = 5)]
        public ExcdSpartan_t[] excd;
    }

    [Serializable]
    public struct LnDataSpartan_t : ISupportByteArrayConversion
    {
        [MarshalAs(UnmanagedType.ByValArray, SizeConst = 6)]
        public float[] lnData;
    }

    /// <summary>
    /// Range and resolution of the level-distribution table.
    /// </summary>
    [Serializable]
    public struct LnStatConfig_t : ISupportByteArrayConversion
    {
        public int binsPerdB;
        public float lowerdB;
        public float upperdB;
        public int numSpectra;
    }

    [Serializable]
    public struct CustomReportSettingsSpartan_t : ISupportByteArrayConversion
    {
        public uint CustomReportFlags0;
        public uint CustomReportFlags1;
        public uint CustomReportFlags2;
        public uint CustomReportFlags3;
        public uint CustomReportFlags4;
        public uint CustomReportFlags5;
        public uint CustomReportFlags6;
        public uint CustomReportFlags7;
    }

    /// <summary>
    /// First measurement-settings layout: the leading part of V2, with the criterion times held
    /// as float seconds.
    /// </summary>
    [Serializable]
    public struct MeasSettingsSpartanV1_t : ISupportByteArrayConversion
    {
        public FreqWeighting_t FrequencyWeighting;
        public DetectorSelect_t TimeWeighting;
        public PeakWeighting_t PeakWeighting;
        public PropOnOff_t Dos1Enable;
        public Int32 Dos1ConfigSelect;
        public DoseMode_t Dos1Mode;
        [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 16)]
        public string Dos1Title;
        public FreqWeighting_t Dos1FrequencyWeighting;
        public DetectorSelect_t Dos1TimeWeighting;
        public PeakWeighting_t Dos1PeakWeighting;
        public ExchangeRateId_t Dos1ExchangeRate;
        public PropOnOff_t Dos1ThresholdEnable;
        public float Dos1ThresholdLevel;
        public float Dos1CriterionLevel;
        public float Dos1CriterionTime;
        public float Dos1ShiftTime;
        public PropOnOff_t Dos2Enable;
        public Int32 Dos2ConfigSelect;
        public DoseMode_t Dos2Mode;
        [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 16)]
        public string Dos2Title;
        public FreqWeighting_t Dos2FrequencyWeighting;
        public DetectorSelect_t Dos2TimeWeighting;
        public PeakWeighting_t Dos2PeakWeighting;
        public ExchangeRateId_t Dos2ExchangeRate;
        public PropOnOff_t Dos2ThresholdEnable;
        public float Dos2ThresholdLevel;
        public float Dos2CriterionLevel;
        public float Dos2CriterionTime;
        public float Dos2ShiftTime;
        public PropOnOff_t Dos3Enable;
        public Int32 Dos3ConfigSelect;
        public DoseMode_t Dos3Mode;
        [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 16)]
        public string Dos3Title;
        public FreqWeighting_t Dos3FrequencyWeighting;
        public DetectorSelect_t Dos3TimeWeighting;
        public PeakWeighting_t Dos3PeakWeighting;
        public ExchangeRateId_t Dos3ExchangeRate;
        public PropOnOff_t Dos3ThresholdEnable;
        public float Dos3ThresholdLevel;
        public float Dos3CriterionLevel;
        public float Dos3CriterionTime;
        public float Dos3ShiftTime;
        public PropOnOff_t Dos4Enable;
        public Int32 Dos4ConfigSelect;
        public DoseMode_t Dos4Mode;
        [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 16)]
        public string Dos4Title;
        public FreqWeighting_t Dos4FrequencyWeighting;
        public DetectorSelect_t Dos4TimeWeighting;
        public PeakWeighting_t Dos4PeakWeighting;
        public ExchangeRateId_t Dos4ExchangeRate;
        public PropOnOff_t Dos4ThresholdEnable;
        public float Dos4ThresholdLevel;
        public float Dos4CriterionLevel;
        public float Dos4CriterionTime;
        public float Dos4ShiftTime;
    }

    /// <summary>
    /// First device-information layout: the current one without the sequence id.
    /// </summary>
    [Serializable]
    public struct DeviceInfoSpartanV1_t : ISupportByteArrayConversion
    {
        [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 16)]
        public String SerialNumber;
        [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 32)]
        public String Model;
        [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 16)]
        public String HWVersion;
        [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 16)]
        public String FWVersion;
        public Single Sensitivity;
        [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 32)]
        public String Manufacturer;
        public UInt32 FWDate;
        [MarshalAs(UnmanagedType.ByValArray, SizeConst = 8, ArraySubType = UnmanagedType.U4)]
        public UInt32[] Options;
    }

    /// <summary>
    /// Block tags of a Spartan file, stored with an offset of 730000000.
    /// </summary>
    public enum FileTagSpartan
    {
        FileInfo,
        DeviceInfo,
        SystemSettings,
        MeasurementSettings,
        CustomReportSettings,
        OverallData,
        ObaData,
        ExceedanceData,
        LnData,
        DailyData,
        ProfileData,
        RangeData,
        PreCalData,
        DeviceDescription,
        PostCalData,
        AgencyApproval,
        LnConfig,
        Manifest,
        TimeHistory,
        MeasurementHistory,
        SessionLog,
        SoundRecord
    }
}
