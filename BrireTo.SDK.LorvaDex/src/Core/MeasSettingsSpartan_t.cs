/*
 * Holds a meter's measurement settings, laid out for marshalling and named for JSON:
 * Newtonsoft.Json uses each field's JsonProperty tag as its key, a few fields go through custom
 * converters, and JsonIgnore fields stay out of JSON but remain in the struct. Two explicit
 * operators build this struct from MeasSettingsSpartanV1_t and MeasSettingsSpartanV2_t. Each uses
 * reflection to copy public fields by name into a boxed instance, with a fix-up per source: V1
 * criterion times are rounded from float to int, and V2 enum fields of a differing type are
 * remapped by numeric value. Both finish by copying the source's TimeWeighting into OBATimeWeight.
 */
using System;
using System.Runtime.InteropServices;
using Newtonsoft.Json;
using BrireTo.SDK.LorvaDex.Interface;
using BrireTo.SDK.LorvaDex.Legacy;
using BrireTo.SDK.LorvaDex.Utilities;

namespace BrireTo.SDK.LorvaDex.Core
{
    /// <summary>
    /// Both conversions match fields by name, so renaming a field here breaks copying from any
    /// source type that still uses the old name. The JsonProperty strings alone decide the JSON
    /// keys, and field order sets the sequential marshalled layout.
    /// </summary>
    [Serializable()]
    public struct MeasSettingsSpartan_t : ISupportByteArrayConversion
    {
        [JsonProperty("TAG_SPL_FREQ_WEIGHT")]
        public FreqWeighting_t FrequencyWeighting;
        [JsonProperty("TAG_SPL_TIME_WEIGHT")]
        public DetectorSelect_t TimeWeighting;
        [JsonProperty("TAG_PEAK_FREQ_WEIGHT")]
        public PeakWeighting_t PeakWeighting;

        /// <summary>
        /// Dos1 to Dos4 repeat the same thirteen fields, with the index in both the field name and
        /// the tag name, so a change to one block usually calls for the same change in the other
        /// three.
        /// </summary>
        [JsonProperty("TAG_DOS1_ENABLED")]
        public PropOnOff_t Dos1Enable;
        [JsonProperty("TAG_DOS1_CONFIG_SELECT")]
        public Int32 Dos1ConfigSelect;
        [JsonProperty("TAG_DOS1_MODE")]
        public DoseMode_t Dos1Mode;
        /// <summary>
        /// Marshalled as a fixed 16-character buffer; a title longer than 15 characters is
        /// truncated so the terminating null fits.
        /// </summary>
        [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 16)]
        [JsonProperty("TAG_DOS1_TITLE")]
        public String Dos1Title;
        [JsonProperty("TAG_DOS1_FREQ_WEIGHT")]
        public FreqWeighting_t Dos1FrequencyWeighting;
        [JsonProperty("TAG_DOS1_TIME_WEIGHT")]
        public DetectorSelect_t Dos1TimeWeighting;
        [JsonProperty("TAG_DOS1_PEAK_WEIGHT")]
        public PeakWeighting_t Dos1PeakWeighting;
        [JsonProperty("TAG_DOS1_EXCH_RATE")]
        public ExchangeRateId_t Dos1ExchangeRate;
        [JsonProperty("TAG_DOS1_THRES_ENABLE")]
        public PropOnOff_t Dos1ThresholdEnable;
        [JsonProperty("TAG_DOS1_THRES_LEVEL")]
        public Single Dos1ThresholdLevel;
        [JsonProperty("TAG_DOS1_CRIT_LEVEL")]
        public Single Dos1CriterionLevel;
        /// <summary>
        /// Stored here as a whole number; the V1 conversion fills it by rounding a float, so a
        /// source value of 479.5 arrives as 480.
        /// </summary>
        [JsonProperty("TAG_DOS1_CRIT_TIME")]
        public Int32 Dos1CriterionTime;
        [JsonProperty("TAG_DOS1_SHIFT_TIME")]
        public Single Dos1ShiftTime;

        [JsonProperty("TAG_DOS2_ENABLED")]
        public PropOnOff_t Dos2Enable;
        [JsonProperty("TAG_DOS2_CONFIG_SELECT")]
        public Int32 Dos2ConfigSelect;
        [JsonProperty("TAG_DOS2_MODE")]
        public DoseMode_t Dos2Mode;
        [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 16)]
        [JsonProperty("TAG_DOS2_TITLE")]
        public String Dos2Title;
        [JsonProperty("TAG_DOS2_FREQ_WEIGHT")]
        public FreqWeighting_t Dos2FrequencyWeighting;
        [JsonProperty("TAG_DOS2_TIME_WEIGHT")]
        public DetectorSelect_t Dos2TimeWeighting;
        [JsonProperty("TAG_DOS2_PEAK_WEIGHT")]
        public PeakWeighting_t Dos2PeakWeighting;
        [JsonProperty("TAG_DOS2_EXCH_RATE")]
        public ExchangeRateId_t Dos2ExchangeRate;
        [JsonProperty("TAG_DOS2_THRES_ENABLE")]
        public PropOnOff_t Dos2ThresholdEnable;
        [JsonProperty("TAG_DOS2_THRES_LEVEL")]
        public Single Dos2ThresholdLevel;
        [JsonProperty("TAG_DOS2_CRIT_LEVEL")]
        public Single Dos2CriterionLevel;
        [JsonProperty("TAG_DOS2_CRIT_TIME")]
        public Int32 Dos2CriterionTime;
        [JsonProperty("TAG_DOS2_SHIFT_TIME")]
        public Single Dos2ShiftTime;

        [JsonProperty("TAG_DOS3_ENABLED")]
        public PropOnOff_t Dos3Enable;
        [JsonProperty("TAG_DOS3_CONFIG_SELECT")]
        public Int32 Dos3ConfigSelect;
        [JsonProperty("TAG_DOS3_MODE")]
        public DoseMode_t Dos3Mode;
        [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 16)]
        [JsonProperty("TAG_DOS3_TITLE")]
        public String Dos3Title;
        [JsonProperty("TAG_DOS3_FREQ_WEIGHT")]
        public FreqWeighting_t Dos3FrequencyWeighting;
        [JsonProperty("TAG_DOS3_TIME_WEIGHT")]
        public DetectorSelect_t Dos3TimeWeighting;
        [JsonProperty("TAG_DOS3_PEAK_WEIGHT")]
        public PeakWeighting_t Dos3PeakWeighting;
        [JsonProperty("TAG_DOS3_EXCH_RATE")]
        public ExchangeRateId_t Dos3ExchangeRate;
        [JsonProperty("TAG_DOS3_THRES_ENABLE")]
        public PropOnOff_t Dos3ThresholdEnable;
        [JsonProperty("TAG_DOS3_THRES_LEVEL")]
        public Single Dos3ThresholdLevel;
        [JsonProperty("TAG_DOS3_CRIT_LEVEL")]
        public Single Dos3CriterionLevel;
        [JsonProperty("TAG_DOS3_CRIT_TIME")]
        public Int32 Dos3CriterionTime;
        [JsonProperty("TAG_DOS3_SHIFT_TIME")]
        public Single Dos3ShiftTime;

        [JsonProperty("TAG_DOS4_ENABLED")]
        public PropOnOff_t Dos4Enable;
        [JsonProperty("TAG_DOS4_CONFIG_SELECT")]
        public Int32 Dos4ConfigSelect;
        [JsonProperty("TAG_DOS4_MODE")]
        public DoseMode_t Dos4Mode;
        [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 16)]
        [JsonProperty("TAG_DOS4_TITLE")]
        public String Dos4Title;
        [JsonProperty("TAG_DOS4_FREQ_WEIGHT")]
        public FreqWeighting_t Dos4FrequencyWeighting;
        [JsonProperty("TAG_DOS4_TIME_WEIGHT")]
        public DetectorSelect_t Dos4TimeWeighting;
        [JsonProperty("TAG_DOS4_PEAK_WEIGHT")]
        public PeakWeighting_t Dos4PeakWeighting;
        [JsonProperty("TAG_DOS4_EXCH_RATE")]
        public ExchangeRateId_t Dos4ExchangeRate;
        [JsonProperty("TAG_DOS4_THRES_ENABLE")]
        public PropOnOff_t Dos4ThresholdEnable;
        [JsonProperty("TAG_DOS4_THRES_LEVEL")]
        public Single Dos4ThresholdLevel;
        [JsonProperty("TAG_DOS4_CRIT_LEVEL")]
        public Single Dos4CriterionLevel;
        [JsonProperty("TAG_DOS4_CRIT_TIME")]
        public Int32 Dos4CriterionTime;
        [JsonProperty("TAG_DOS4_SHIFT_TIME")]
        public Single Dos4ShiftTime;

        [JsonProperty("TAG_ALARM1_ENABLE")]
        public PropOnOff_t Alarm1Enable;
        [JsonProperty("TAG_ALARM1_LED_INDICATOR")]
        public PropOnOff_t Alarm1LEDIndicator;
        [JsonProperty("TAG_ALARM1_SOURCE")]
        public DosAlarmSrc_t Alarm1Source;
        [JsonProperty("TAG_ALARM1_ACTION_LEVEL")]
        public Single Alarm1ActionLevel;
        [JsonProperty("TAG_ALARM1_LIMIT_LEVEL")]
        public Single Alarm1LimitLevel;

        [JsonProperty("TAG_ALARM2_ENABLE")]
        public PropOnOff_t Alarm2Enable;
        [JsonProperty("TAG_ALARM2_LED_INDICATOR")]
        public PropOnOff_t Alarm2LEDIndicator;
        [JsonProperty("TAG_ALARM2_SOURCE")]
        public DosAlarmSrc_t Alarm2Source;
        [JsonProperty("TAG_ALARM2_ACTION_LEVEL")]
        public Single Alarm2ActionLevel;
        /// <summary>
        /// The underscore in this name, unlike Alarm1LimitLevel, is the spelling that the by-name
        /// copies look up, so a source field named Alarm2_LimitLevel lands here only while this
        /// spelling stays.
        /// </summary>
        [JsonProperty("TAG_ALARM2_LIMIT_LEVEL")]
        public Single Alarm2_LimitLevel;

        [JsonProperty("TAG_TIME_HIST_ENABLE")]
        public PropOnOff_t TimeHistoryEnable;
        [JsonProperty("TAG_TIME_HIST_PERIOD")]
        public Int32 TimeHistoryPeriod;

        /// <summary>
        /// A raw UInt32 keyed TAG_TIME_HIST_METRIC, separate from the four typed TimeHistFlags
        /// fields further down that use TAG_TIME_HIST_FLAGS_0 to _3.
        /// </summary>
        [Supported(MeterType.M730)]
        [JsonProperty("TAG_TIME_HIST_METRIC")]
        public UInt32 TimeHistoryFlags;

        [JsonProperty("TAG_OBA_ENABLE")]
        public PropObaSetting_t OBAEnable;
        [JsonProperty("TAG_OBA_FREQ_WEIGHT")]
        public FreqWeighting_t OBAFreqWeight;

        [JsonProperty("TAG_EVENT_SR_ENABLE")]
        public PropOnOff_t EventSoundRecEnable;
        /// <summary>
        /// The trigger source is a raw UInt32 rather than an enum, so the V2 enum remapping never
        /// applies to it and its number is copied unchanged.
        /// </summary>
        [JsonProperty("TAG_EVENT_SR_TRIG_SRC")]
        public UInt32 SoundRecTrigSrc;
        [JsonProperty("TAG_EVENT_SR_TRIG_LVL")]
        public Single SoundRecTrigLvl;
        [JsonProperty("TAG_EVENT_SR_MIN_INTERVAL")]
        public UInt32 SoundRecMinInterval;
        [JsonProperty("TAG_EVENT_SR_PERIOD")]
        public UInt32 SoundRecEventPeriod;
        [JsonProperty("TAG_EVENT_SR_PRE_PERIOD")]
        public UInt32 SoundRecPreEventPeriod;

        [JsonProperty("TAG_SPL1_LVL")]
        public Single SPL1;
        [JsonProperty("TAG_SPL2_LVL")]
        public Single SPL2;
        [JsonProperty("TAG_PEAK1_LVL")]
        public Single Peak1;
        [JsonProperty("TAG_PEAK2_LVL")]
        public Single Peak2;
        [JsonProperty("TAG_PEAK3_LVL")]
        public Single Peak3;

        [JsonProperty("TAG_AUTO_CAL_ENABLE")]
        public PropOnOff_t AutoCalEnable;

        [JsonProperty("TAG_TIMER_MODE")]
        public TimerMode_t TimerMode;
        /// <summary>
        /// Unlike the clock times below, the two dates are uint. Both kinds go through custom
        /// converters in JSON, while the struct and its marshalled layout keep the plain number.
        /// </summary>
        [JsonProperty("TAG_TIMER_START_DATE")]
        [JsonConverter(typeof(IntToYYYMMDDJsonConverter))]
        public uint TimerStartDate;
        [JsonProperty("TAG_TIMER_STOP_DATE")]
        [JsonConverter(typeof(IntToYYYMMDDJsonConverter))]
        public uint TimerStopDate;
        [JsonProperty("TAG_TIMER1_START")]
        [JsonConverter(typeof(IntToHHMMSSJsonConverter))]
        public Int32 Timer1StartTime;
        [JsonProperty("TAG_TIMER1_STOP")]
        [JsonConverter(typeof(IntToHHMMSSJsonConverter))]
        public Int32 Timer1StopTime;
        [JsonProperty("TAG_TIMER2_ENABLE")]
        public PropOnOff_t Timer2Enable;
        [JsonProperty("TAG_TIMER2_START")]
        [JsonConverter(typeof(IntToHHMMSSJsonConverter))]
        public Int32 Timer2StartTime;
        [JsonProperty("TAG_TIMER2_STOP")]
        [JsonConverter(typeof(IntToHHMMSSJsonConverter))]
        public Int32 Timer2StopTime;
        [JsonProperty("TAG_TIMER3_ENABLE")]
        public PropOnOff_t Timer3Enable;
        [JsonProperty("TAG_TIMER3_START")]
        [JsonConverter(typeof(IntToHHMMSSJsonConverter))]
        public Int32 Timer3StartTime;
        [JsonProperty("TAG_TIMER3_STOP")]
        [JsonConverter(typeof(IntToHHMMSSJsonConverter))]
        public Int32 Timer3StopTime;
        [JsonProperty("TAG_TIMED_STOP_DURATION")]
        [JsonConverter(typeof(IntToHHMMSSJsonConverter))]
        public Int32 TimedStopDuration;
        [JsonProperty("TAG_DAILY_TIMER_MERGE")]
        public PropOnOff_t DailyTimerMerge;
        [JsonProperty("TAG_CONT_MODE_INTERVAL")]
        public ContModeInterval_t ContModeInterval;

        /// <summary>
        /// DayTime, EveningTime and NightTime are plain Int32 with no converter, so they appear in
        /// JSON as bare numbers, unlike the timer start and stop times above.
        /// </summary>
        [JsonProperty("TAG_DAY_TIME")]
        public Int32 DayTime;
        [JsonProperty("TAG_EVENING_TIME")]
        public Int32 EveningTime;
        [JsonProperty("TAG_EVENING_PENALTY")]
        public Single EveningPenalty;
        [JsonProperty("TAG_NIGHT_TIME")]
        public Int32 NightTime;
        [JsonProperty("TAG_NIGHT_PENALTY")]
        public Single NightPenalty;

        /// <summary>
        /// Six percentile slots, each a Single, share the one frequency weighting and time
        /// weighting set by the two fields after them.
        /// </summary>
        [JsonProperty("TAG_LN_ENABLE")]
        public PropOnOff_t LNEnable;
        [JsonProperty("TAG_LN_PERC_1")]
        public Single LNPerc1;
        [JsonProperty("TAG_LN_PERC_2")]
        public Single LNPerc2;
        [JsonProperty("TAG_LN_PERC_3")]
        public Single LNPerc3;
        [JsonProperty("TAG_LN_PERC_4")]
        public Single LNPerc4;
        [JsonProperty("TAG_LN_PERC_5")]
        public Single LNPerc5;
        [JsonProperty("TAG_LN_PERC_6")]
        public Single LNPerc6;
        [JsonProperty("TAG_LN_FREQ_WT")]
        public FreqWeighting_t LNFrequencyWeighting;
        [JsonProperty("TAG_LN_TIME_WT")]
        public DetectorSelect_t LNTimeWeighting;

        [JsonProperty("TAG_MEAS_HIST_ENABLE")]
        public PropOnOff_t MeasHistEnable;
        [JsonProperty("TAG_MEAS_HIST_INTERVAL")]
        public Int32 MeasHistInterval;

        [JsonProperty("TAG_20DB_GAIN_ENABLE")]
        public PropOnOff_t GainEnable;

        [JsonProperty("TAG_TIME_HIST_OBA_ENABLE")]
        public PropOnOff_t TimeHistOBAEnable;

        /// <summary>
        /// When marshalled, each marker name is a 64-character inline buffer, and a name longer
        /// than 63 characters is truncated. The ten markers alone take 640 characters of the
        /// layout.
        /// </summary>
        [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 64)]
        [JsonProperty("TAG_MARKER_1_NAME")]
        public String Marker1;
        [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 64)]
        [JsonProperty("TAG_MARKER_2_NAME")]
        public String Marker2;
        [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 64)]
        [JsonProperty("TAG_MARKER_3_NAME")]
        public String Marker3;
        [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 64)]
        [JsonProperty("TAG_MARKER_4_NAME")]
        public String Marker4;
        [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 64)]
        [JsonProperty("TAG_MARKER_5_NAME")]
        public String Marker5;
        [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 64)]
        [JsonProperty("TAG_MARKER_6_NAME")]
        public String Marker6;
        [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 64)]
        [JsonProperty("TAG_MARKER_7_NAME")]
        public String Marker7;
        [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 64)]
        [JsonProperty("TAG_MARKER_8_NAME")]
        public String Marker8;
        [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 64)]
        [JsonProperty("TAG_MARKER_9_NAME")]
        public String Marker9;
        [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 64)]
        [JsonProperty("TAG_MARKER_10_NAME")]
        public String Marker10;

        [JsonProperty("TAG_TIME_HIST_PWR_ENABLE")]
        public PropOnOff_t TimeHistPwrEnable;

        /// <summary>
        /// Both conversions overwrite this after the field copy with the source's TimeWeighting, so
        /// any same-named OBATimeWeight in a source is discarded.
        /// </summary>
        [JsonProperty("TAG_OBA_TIME_WT")]
        public DetectorSelect_t OBATimeWeight;

        [JsonProperty("TAG_TIME_HIST_MIN_MAX")]
        public MinMaxSelect_t TimeHistMinMax;

        /// <summary>
        /// The JSON tag index runs one below the field suffix: TimeHistFlags1 is
        /// TAG_TIME_HIST_FLAGS_0 and TimeHistFlags4 is TAG_TIME_HIST_FLAGS_3.
        /// </summary>
        [Supported(MeterType.M821)]
        [JsonProperty("TAG_TIME_HIST_FLAGS_0")]
        public TimeHistoryMetricFlags TimeHistFlags1;

        [Supported(MeterType.M821)]
        [JsonProperty("TAG_TIME_HIST_FLAGS_1")]
        public TimeHistoryMetricFlags_B2 TimeHistFlags2;

        [Supported(MeterType.M821)]
        [JsonProperty("TAG_TIME_HIST_FLAGS_2")]
        public TimeHistoryMetricFlags_B3 TimeHistFlags3;

        [Supported(MeterType.M821)]
        [JsonProperty("TAG_TIME_HIST_FLAGS_3")]
        public TimeHistoryMetricFlags_B4 TimeHistFlags4;

        /// <summary>
        /// JsonIgnore keeps these two out of JSON, so a settings value read from JSON leaves them
        /// at default. They still take their place in the struct and are copied by the conversions.
        /// </summary>
        [Supported(MeterType.M730)]
        [JsonIgnore]
        public SoundRecSampleRateX21 SoundRecSampleRate;

        [Supported(MeterType.M730)]
        [JsonIgnore]
        public PropOnOff_t SoundRecCompression;

        [Supported(MeterType.M821)]
        [JsonProperty("TAG_INTERVAL_TIME_SYNC")]
        public PropOnOff_t IntervalTimeSync;

        /// <summary>
        /// These two are also JSON-free, so they get values only from code or from a conversion,
        /// never from a JSON document.
        /// </summary>
        [JsonIgnore]
        public PropOnOff_t CalCheckEnable;
        [JsonIgnore]
        public UInt32 CalCheckTime;

        /// <summary>
        /// Copies a V1 settings struct field by field, matching names. Every public V1 field needs
        /// a same-named field here, since GetField returns null otherwise; fields that V1 lacks
        /// stay at default.
        /// </summary>
        public static explicit operator MeasSettingsSpartan_t(MeasSettingsSpartanV1_t v)
        {
            var val = new MeasSettingsSpartan_t();
            Object from = v;
            // The target is boxed so that every reflection write lands on one shared object;
            // setting fields on the unboxed struct would change only temporary copies.
            Object to = val;
            Type t1 = typeof(MeasSettingsSpartanV1_t);
            Type t2 = typeof(MeasSettingsSpartan_t);
            foreach (var fieldFrom in t1.GetFields())
            {
                //destination field with same name
                var fieldTo = t2.GetField(fieldFrom.Name);
                // Each source field whose name contains CriterionTime is read as a float and
                // converted by Convert.ToInt32, which rounds to the nearest int with ties to even:
                // 478.5 gives 478 and 479.5 gives 480. A value beyond the Int32 range throws
                // OverflowException.
                if (fieldFrom.Name.Contains("CriterionTime"))
                {
                    // The unboxing cast needs the source field to hold a float; any other stored
                    // type makes it throw InvalidCastException.
                    var val1 = (float)fieldFrom.GetValue(from);
                    fieldTo.SetValue(to, Convert.ToInt32(val1));
                }
                else
                    fieldTo.SetValue(to, fieldFrom.GetValue(from));
            }
            // The result is unboxed before OBATimeWeight is set. Setting it on val any earlier
            // would be lost, because val was copied into the box at the start.
            val = (MeasSettingsSpartan_t)to;
            val.OBATimeWeight = v.TimeWeighting;
            return val;
        }
        
        /// <summary>
        /// Copies a V2 settings struct by name like the V1 operator, but without the CriterionTime
        /// rounding, so those V2 fields must already fit the target types. Enum fields whose types
        /// differ go through a name lookup instead.
        /// </summary>
        public static explicit operator MeasSettingsSpartan_t(MeasSettingsSpartanV2_t v)
        {
            var val = new MeasSettingsSpartan_t();
            Object from = v;
            Object to = val;
            Type t1 = typeof(MeasSettingsSpartanV2_t);
            Type t2 = typeof(MeasSettingsSpartan_t);
            foreach (var fieldFrom in t1.GetFields())
            {
                //destination field with same name
                var fieldTo = t2.GetField(fieldFrom.Name);
                // Where the enum types differ, the raw number is looked up in the new enum, so
                // OBAEnable's PROP_ON (1) becomes PROP_11, as the V2 downgrade maps it back.
                if ((fieldTo.FieldType.IsEnum) && (fieldTo.FieldType != fieldFrom.FieldType))
                {
                    // The (int) cast unboxes the source value, which works only when it is an int
                    // or an enum whose underlying type is int.
                    var tmp = fieldFrom.GetValue(from);
                    String param = Enum.GetName(fieldTo.FieldType, (int)tmp);
                    // A number with no member in the target enum gives a null name, so the field
                    // is skipped and keeps its zero default; for example, a source value of 9 that
                    // the target enum does not define leaves the field at 0.
                    if (!String.IsNullOrEmpty(param))
                        fieldTo.SetValue(to, Enum.Parse(fieldTo.FieldType, param));
                }
                else
                    fieldTo.SetValue(to, fieldFrom.GetValue(from));
            }
            // As in the V1 operator, the result is unboxed first and then takes the source
            // TimeWeighting as its OBA time weighting.
            val = (MeasSettingsSpartan_t)to;
            val.OBATimeWeight = v.TimeWeighting;
            return val;
        }
        
    }
}
