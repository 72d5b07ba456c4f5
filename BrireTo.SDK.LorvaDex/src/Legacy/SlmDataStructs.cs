using System;
using System.Runtime.InteropServices;
using BrireTo.SDK.LorvaDex.Core;
using BrireTo.SDK.LorvaDex.Interface;

namespace BrireTo.SDK.LorvaDex.Legacy
{
    /// <summary>
    /// One session log entry: flags (low byte the action, next byte its cause), when it happened,
    /// its count (for calibrations the change in tenths, a check in hundredths of a dB before
    /// block version 3) and the time-history record it belongs to.
    /// </summary>
    [Serializable, StructLayout(LayoutKind.Sequential, Pack = 1)]
    public struct SessionLog_t : ISupportByteArrayConversion
    {
        public uint flags;
        public uint timestamp;
        public int count;
        public int record;
        public SessionLogData_t data;
    }

    [Serializable, StructLayout(LayoutKind.Sequential, Pack = 1)]
    public struct SessionLogData_t
    {
        public float cal_level;
    }

    /// <summary>
    /// Head of one time-history record; level is the first of its values, the others follow.
    /// Bit 31 of flag marks an event start/stop entry (action, record) instead of a sample.
    /// </summary>
    [Serializable, StructLayout(LayoutKind.Sequential, Pack = 1)]
    public struct TimeHistory_t : ISupportByteArrayConversion
    {
        public uint flag;
        public uint timestamp;
        public uint action;
        public int record;
        public float duration;
        public float level;
    }

    /// <summary>
    /// Count and seconds of one exceedance trigger.
    /// </summary>
    [Serializable, StructLayout(LayoutKind.Sequential, Pack = 1)]
    public struct EventCounter_t : ISupportByteArrayConversion
    {
        public int count;
        public float elapsed_time;
    }

    [Serializable, StructLayout(LayoutKind.Sequential, Pack = 1)]
    public struct EventTrigger_t
    {
        public int source_id;
        public float level;
    }

    [Serializable, StructLayout(LayoutKind.Sequential, Pack = 1)]
    public struct EventLevels_t
    {
        public float a_leq, a_lmax, a_lpeak;
        public float c_leq, c_lmax, c_lpeak;
        public float z_leq, z_lmax, z_lpeak;
    }

    [Serializable, StructLayout(LayoutKind.Sequential, Pack = 1)]
    public struct EventWeather_t
    {
        public float lmax_wind_speed;
        public float lmax_wind_dir;
        public float max_wind_speed;
        public float max_wind_dir;
    }

    /// <summary>
    /// One exceedance: where its time history starts, when and how long, its levels (linear)
    /// and the samples of its event time history.
    /// </summary>
    [Serializable, StructLayout(LayoutKind.Sequential, Pack = 1)]
    public struct Exceedance_t : ISupportByteArrayConversion
    {
        public int THrecord;
        public uint timestamp;
        public float duration;
        public float level;
        public float max;
        public float pkmax;
        public uint tmax;
        public int ExTHcount;
        public int ExTHpretrigger;
        public int ExTHposttrigger;
        public float triglevel;
        public uint flag;
        public int NumSR;
        public int CurrExTHlocation;
    }

    /// <summary>
    /// An exceedance record (event block): the exceedance, then from version 4 the microsecond
    /// times, the trigger, the A/C/Z levels and the wind.
    /// </summary>
    [Serializable, StructLayout(LayoutKind.Sequential, Pack = 1)]
    public struct EventRecord_t : ISupportByteArrayConversion
    {
        public int THrecord;
        public uint timestamp;
        public float duration;
        public float level;
        public float max;
        public float pkmax;
        public uint tmax;
        public int ExTHcount;
        public int ExTHpretrigger;
        public int ExTHposttrigger;
        public float triglevel;
        public uint flag;
        public int NumSR;
        public int CurrExTHlocation;
        public uint timestamp_usec;
        public uint tmax_usec;
        public EventTrigger_t trigger;
        public EventLevels_t levels;
        public EventWeather_t weather;
    }

    /// <summary>
    /// A configured exceedance trigger.
    /// </summary>
    [Serializable, StructLayout(LayoutKind.Sequential, Pack = 1)]
    public struct EventTriggerConfig_t : ISupportByteArrayConversion
    {
        public int source_id;
        public float level;
        public int enable;
    }

    /// <summary>
    /// Degrees and minutes of a latitude or longitude.
    /// </summary>
    [Serializable, StructLayout(LayoutKind.Sequential, Pack = 1)]
    public struct GpsCoord_t
    {
        public int deg;
        public float min;
    }

    [Serializable, StructLayout(LayoutKind.Sequential, Pack = 1)]
    public struct Gps_t : ISupportByteArrayConversion
    {
        public GpsCoord_t latitude;
        public GpsCoord_t longitude;
        public float altitude;
        public int flags;
    }

    /// <summary>
    /// Weather station results: the three ADC inputs, hail and rain, wind speed and direction,
    /// and the share of samples in each wind-direction bin.
    /// </summary>
    [Serializable, StructLayout(LayoutKind.Sequential, Pack = 1)]
    public struct WeatherData_t : ISupportByteArrayConversion
    {
        public float ADC1Avg, ADC1Max, ADC1Min;
        public float ADC2Avg, ADC2Max, ADC2Min;
        public float ADC3Avg, ADC3Max, ADC3Min;
        public float HailDuration, HailMaxRate, HailTotal;
        public float RainDuration, RainMaxRate, RainTotal;
        public float WindDirMax;
        public float WindSpeedAvg, WindSpeedMax, WindSpeedMin;
        [MarshalAs(UnmanagedType.ByValArray, SizeConst = SlmConstants.WindDirStatsBins)] public uint[] WindDirStats;
    }

    /// <summary>
    /// Model and serial number of the environmental (outdoor) preamp; 0 when there is none.
    /// </summary>
    [Serializable, StructLayout(LayoutKind.Sequential, Pack = 1)]
    public struct EnvPreampInfo_t : ISupportByteArrayConversion
    {
        public int modelnum;
        public int serialnum;
    }

    /// <summary>
    /// Temperature, relative humidity and dew point ranges of the environmental preamp.
    /// </summary>
    [Serializable, StructLayout(LayoutKind.Sequential, Pack = 1)]
    public struct EnvPreampData_t : ISupportByteArrayConversion
    {
        public float TempMax, TempMin;
        public float RHMax, RHMin;
        public float DewMax, DewMin;
    }

    [Serializable, StructLayout(LayoutKind.Sequential, Pack = 1)]
    public struct MetricRange_t
    {
        public float current;
        public float min;
        public float max;
    }

    /// <summary>
    /// The meter's external supply voltage and internal temperature over the run.
    /// </summary>
    [Serializable, StructLayout(LayoutKind.Sequential, Pack = 1)]
    public struct SystemMetrics_t : ISupportByteArrayConversion
    {
        public MetricRange_t ExternalVolts;
        public MetricRange_t InternalTemp;
    }

    /// <summary>
    /// Levels of one measurement-history interval in the older layout.
    /// </summary>
    [Serializable, StructLayout(LayoutKind.Sequential, Pack = 1)]
    public struct SlmLevels_t : ISupportByteArrayConversion
    {
        public uint flags;
        public uint runtime;
        public uint pausetime;
        public uint count;
        public uint starttime;
        public uint endtime;
        public LevelTs_t MHpeak;
        public LevelTs_t MHslm;
    }

    /// <summary>
    /// Calibration block of older files: the last calibration.
    /// </summary>
    [Serializable, StructLayout(LayoutKind.Sequential, Pack = 1)]
    public struct CalHistory_t : ISupportByteArrayConversion
    {
        public CalData2_t last;
    }
}
