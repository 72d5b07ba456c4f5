using System;
using Newtonsoft.Json;
using System.Reflection;
using System.Runtime.InteropServices;
using BrireTo.SDK.LorvaDex.Interface;
using BrireTo.SDK.LorvaDex.Legacy;
using BrireTo.SDK.LorvaDex.Utilities;
#pragma warning disable 1591
// ReSharper disable InconsistentNaming
// ReSharper disable IdentifierTypo
// ReSharper disable UnusedAutoPropertyAccessor.Global
// ReSharper disable MemberCanBePrivate.Global
// ReSharper disable UnusedMember.Global

namespace BrireTo.SDK.LorvaDex.Core
{
    /// <summary>
    /// Can be applied more than once to an enum field. Each use gives an alternate value per
    /// version, plus its visibility and the meter types it applies to.
    /// </summary>
    [AttributeUsage(AttributeTargets.Field, AllowMultiple = true)]
    public class EnumAlternateAttribute : Attribute
    {
        public int Value;
        public MeterType[] MeterTypes;
        public bool Visible = true;
        public string Version = "0.0";

        public EnumAlternateAttribute(string version = "0.0", int value = 0, bool visible = true, params MeterType[] meterTypes)
        {
            Version = version;
            Value = value;
            Visible = visible;
            // With no meter types given, or an empty array, the alternate applies to the three
            // 730-family types below.
            if (meterTypes != null && meterTypes.Length != 0)
            {
                MeterTypes = meterTypes;
                return;
            }
            MeterTypes = new[] { MeterType.M730, MeterType.M730IS, MeterType.MWD730 };
        }
    }

    #region System Settings

    /// <summary>
    /// Older system-settings layout, a leading subset of SysSettingsSpartan_t without auto-store
    /// and the M821-only fields.
    /// </summary>
    [Serializable]
    public struct SysSettingsSpartanV3_t : ISupportByteArrayConversion
    {
        /// <summary>
        /// Fixed-size inline strings set the byte layout. The 16- and 32-char sizes must match the
        /// stored file.
        /// </summary>
        [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 16)]
        public string UserDefinedName;  // Name to show in Online tracker
        public DateFormatSpartan_t DateFormat;
        public float NoiseLevel;			// dBA level to display Noise Ind
        public float dBReference;			// dB reference- not currently used
        public Language Language;			// language for beep codes
        public DecimalFormat DecimalChar;		// US or European, ie dec. point or dec. comma
        public DosAutoOff_t AutoOffTime;
        [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 16)]
        public string BLEAuthKey;
        public float CalLevel;				// Level of internal cal source
        [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 32)]
        public string AdminPass;		// Pass required to access "Admin" menu data
        public int AdminFlags;
        /// <summary>
        /// Current to MWD Spartan/688
        /// Adm flags include:
        ///		ADMIN_ENABLED 1
        ///		ADMIN_AUTO_RANGE_ENABLED 2
        ///		ADMIN_USE_OEM_GUIDS 4
        ///	Incompatible with previous userdata.bin files
        /// </summary>
        public static explicit operator SysSettingsSpartanV3_t(SysSettingsSpartan_t v)
        {
            // Boxed so that reflection SetValue writes into the returned box instead of a
            // temporary copy.
            object up = v;
            object down = new SysSettingsSpartanV3_t();

            Type inType = typeof(SysSettingsSpartanV3_t);
            var outType = typeof(SysSettingsSpartan_t);
            // Loops over the V3 fields, so the extra fields of the newer layout are dropped. Each
            // V3 field name must also exist in SysSettingsSpartan_t.
            foreach (var upField in inType.GetFields())
            {
                var downField = outType.GetField(upField.Name);
                upField.SetValue(down, downField.GetValue(up));
            }
            return (SysSettingsSpartanV3_t)down;
        }
    }
    /// <summary>
    /// Current system-settings layout. JsonProperty names give the exported keys independently of
    /// the field names, so renaming a field keeps JSON output stable. The marshalled layout still
    /// follows field order.
    /// </summary>
    [Serializable]
    public struct SysSettingsSpartan_t : ISupportByteArrayConversion
    {
        [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 16)]
        [JsonProperty("TAG_DEVICE_NAME")]
        public string UserDefinedName;  // Name to show in Online tracker
        [JsonProperty("TAG_DATE_FORMAT")]
        public DateFormatSpartan_t DateFormat;
        [JsonProperty("TAG_NOISE_LEVEL")]
        public float NoiseLevel;			// dBA level to display Noise Ind
        [JsonProperty("TAG_DB_REF")]
        public float dBReference;			// dB reference- not currently used
        [JsonProperty("TAG_LANGUAGE")]
        public Language Language;			// language for beep codes
        [JsonProperty("TAG_DECIMAL_SEPARATOR")]
        public DecimalFormat DecimalChar;		// US or European, ie dec. point or dec. comma
        [JsonProperty("TAG_AUTO_OFF_TIME")]
        public DosAutoOff_t AutoOffTime;
        [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 16)]
        [JsonProperty("TAG_BLE_AUTH_KEY")]
        public string BLEAuthKey;
        [JsonProperty("TAG_CAL_LEVEL")]
        public float CalLevel;				// Level of internal cal source
        [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 32)]
        [JsonProperty("TAG_ADMIN_PASS")]
        public string AdminPass;		// Pass required to access "Admin" menu data
        [JsonProperty("TAG_ADMIN_FLAGS")]
        public int AdminFlags;
        [JsonProperty("TAG_AUTO_STORE_ENABLE")]
        public PropOnOff_t AutoStoreEnable;
        /// <summary>
        /// Supported marks settings that apply only to the listed meter type. The field stays in
        /// the layout for every type, so offsets do not move.
        /// </summary>
        [Supported(MeterType.M821)]
        [JsonProperty("TAG_MODEM_ENABLE")]
        public PropOnOff_t ModemEnable;
        [Supported(MeterType.M821)]
        [JsonProperty("TAG_MODEM_PERIOD")]
        public int ModemPeriod;
        /// <summary>
        /// A 256-char inline buffer, which makes up a large share of this struct's marshalled size.
        /// </summary>
        [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 256)]
        [Supported(MeterType.M821)]
        [JsonProperty("TAG_MODEM_HOST")]
        public string ModemHost;
        [Supported(MeterType.M821)]
        [JsonProperty("TAG_MODEM_PORT")]
        public int ModemPort;
        [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 256)]
        [Supported(MeterType.M821)]
        [JsonProperty("TAG_MODEM_APN")]
        public string ModemAPN;
        [Supported(MeterType.M821)]
        [JsonProperty("TAG_BACKLIGHT")]
        public int Backlight;
        [Supported(MeterType.M821)]
        [JsonProperty("TAG_CORRECTION_SELECT")]
        public int CorrSelect;
        [Supported(MeterType.M821)]
        [JsonProperty("TAG_MIC_SELECT")]
        public MicModel MicSelect;
        [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 16)]
        [Supported(MeterType.M821)]
        [JsonProperty("TAG_PREAMP_SERIAL")]
        public string PreampSerial;
        [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 16)]
        [Supported(MeterType.M821)]
        [JsonProperty("TAG_MIC_SERIAL")]
        public string MicSerial;
        [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 16)]
        [Supported(MeterType.M821)]
        [JsonProperty("TAG_MIC_MODEL")]
        public string MicModel;
        [Supported(MeterType.M821)]
        [JsonProperty("TAG_SENSITIVITY")]
        public float MicSensitivity;
        [Supported(MeterType.M821)]
        [JsonProperty("TAG_DC_OUT_ENABLE")]
        public PropOnOff_t DCOutEnable;
        [Supported(MeterType.M821)]
        [JsonProperty("TAG_DAC_OUT_ADJUST")]
        public int DACOutAdjust;
        [Supported(MeterType.M821)]
        [JsonProperty("TAG_EXT_SHUTOFF_VOLT")]
        public float ExtShutdownVolt;
        [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 16)]
        [Supported(MeterType.M821)]
        [JsonProperty("TAG_CUSTOM_MIC_NAME")]
        public string CustomMicName;
        [Supported(MeterType.M821)]
        [JsonProperty("TAG_CUSTOM_MIC_SENS_DB")]
        public float CustomMicSensitivity;
        [Supported(MeterType.M821)]
        [JsonProperty("TAG_CUSTOM_MIC_NOISE")]
        public float CustomMicNoiseLevel;
        [Supported(MeterType.M821)]
        [JsonProperty("TAG_COLOR_SCHEME")]
        public ColorScheme ColorScheme;
        [Supported(MeterType.M821)]
        [JsonProperty("TAG_BLE_CONTROL")]
        public PropOnOff_t BleControl;
        [Supported(MeterType.M821)]
        [JsonProperty("TAG_AIRPLANE_MODE")]
        public PropOnOff_t AirplaneMode;

        /// <summary>
        /// Current to MWD Spartan/688
        /// Adm flags include:
        ///		ADMIN_ENABLED 1
        ///		ADMIN_AUTO_RANGE_ENABLED 2
        ///		ADMIN_USE_OEM_GUIDS 4
        ///	Incompatible with previous userdata.bin files
        /// </summary>
        public static explicit operator SysSettingsSpartan_t(SysSettingsSpartanV3_t v)
        {
            // Upgrades V3 by field name. Fields V3 lacks stay at their defaults: zero, null
            // strings and the zero enum member.
            object up = v;
            object down = new SysSettingsSpartan_t();

            Type inType = typeof(SysSettingsSpartanV3_t);
            var outType = typeof(SysSettingsSpartan_t);
            foreach (var upField in inType.GetFields())
            {
                var downField = outType.GetField(upField.Name);
                // Where the same field has different enum types in the two layouts, it is matched
                // by member name, not by number. Unboxing through (int) requires the source enum
                // to be int-based.
                if (downField.FieldType.IsEnum && downField.FieldType != upField.FieldType)
                {
                    var val = upField.GetValue(up);
                    var name = Enum.GetName(downField.FieldType, (int)val);
                    // A source value with no named member in the target enum is skipped, so the
                    // target keeps its default instead of holding an undefined number.
                    if (!string.IsNullOrEmpty(name))
                    {
                        downField.SetValue(down, Enum.Parse(downField.FieldType, name));
                    }
                }
                else
                {
                    downField.SetValue(down, upField.GetValue(up));
                }
            }
            return (SysSettingsSpartan_t)down;
        }

        /// <summary>
        /// Upgrades the no-admin layout by plain field copy. Every field there must exist here with
        /// an assignable type, or SetValue throws. The admin fields and later fields keep their
        /// defaults.
        /// </summary>
        public static explicit operator SysSettingsSpartan_t(SysSettingsSpartanNoAdmin_t v)
        {
            object up = v;
            object down = new SysSettingsSpartan_t();

            Type inType = typeof(SysSettingsSpartanNoAdmin_t);
            var outType = typeof(SysSettingsSpartan_t);
            foreach (var upField in inType.GetFields())
            {
                var downField = outType.GetField(upField.Name);
                downField.SetValue(down, upField.GetValue(up));
            }
            return (SysSettingsSpartan_t)down;
        }
    }
    #endregion
    
    #region Measurement Settings

    /// <summary>
    /// Measurement settings in the V2 layout. The four dose blocks repeat the same field sequence,
    /// and the field order fixes the marshalled layout.
    /// </summary>
    [Serializable]
    public struct MeasSettingsSpartanV2_t : ISupportByteArrayConversion
    {
        public FreqWeighting_t FrequencyWeighting;		// A/C/Z
        public DetectorSelect_t TimeWeighting;		// fast/slow
        public PeakWeighting_t PeakWeighting;
        public PropOnOff_t Dos1Enable;
        /// <summary>
        /// Holds a 1–16 selection number, not an index. Code reading it from the local data file
        /// depends on that range.
        /// </summary>
        public Int32 Dos1ConfigSelect;    // Spartan/MWD - int, 1 - 16. Stores a root config selecton number.
                                          // User lists of Doses 1 - 16 - Important because the properties may be accessed from the Local Data file
        public DoseMode_t Dos1Mode;
        [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 16)]
        public string Dos1Title;
        public FreqWeighting_t Dos1FrequencyWeighting;   // A/C/Z
        public DetectorSelect_t Dos1TimeWeighting;    // fast/slow
        public PeakWeighting_t Dos1PeakWeighting;
        public ExchangeRateId_t Dos1ExchangeRate;
        public PropOnOff_t Dos1ThresholdEnable;
        public float Dos1ThresholdLevel;	// if Enable, will np accumulate noise below this level
        public float Dos1CriterionLevel;
        public Int32 Dos1CriterionTime;	// sec	
        public float Dos1ShiftTime;        // Sec ... time offset from dose start to run time cal (or fit check)

        public PropOnOff_t Dos2Enable;
        public Int32 Dos2ConfigSelect; // Spartan/MWD - int, 1 - 16. Stores a root config selecton number.
                                       // User lists of Doses 1 - 16 - Important because the properties may be accessed from the Local Data file
        public DoseMode_t Dos2Mode;
        [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 16)]
        public string Dos2Title;
        public FreqWeighting_t Dos2FrequencyWeighting;   // A/C/Z
        public DetectorSelect_t Dos2TimeWeighting;    // fast/slow
        public PeakWeighting_t Dos2PeakWeighting;
        /// <summary>
        /// An ExchangeRateId_t, so the 30/40/50 tenths-of-dB values are reached through the enum,
        /// not stored as a raw number.
        /// </summary>
        public ExchangeRateId_t Dos2ExchangeRate;		// Tenth's of dB: 30/40/50
        public PropOnOff_t Dos2ThresholdEnable; // if TRUE, only levels > ThresholdLevel get added to NP accumulation
        public float Dos2ThresholdLevel; // Enable will np accumulate noise below this level
        public float Dos2CriterionLevel;
        public Int32 Dos2CriterionTime;	// sec	
        public float Dos2ShiftTime;        // Sec ... time offset from dose start to run time cal (or fit check)

        public PropOnOff_t Dos3Enable;
        public Int32 Dos3ConfigSelect; // Spartan/MWD - int, 1 - 16. Stores a root config selecton number.
                                       // User lists of Doses 1 - 16 - Important because the properties may be accessed from the Local Data file
        public DoseMode_t Dos3Mode;
        [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 16)]
        public string Dos3Title;
        public FreqWeighting_t Dos3FrequencyWeighting;   // A/C/Z
        public DetectorSelect_t Dos3TimeWeighting;    // fast/slow
        public PeakWeighting_t Dos3PeakWeighting;
        public ExchangeRateId_t Dos3ExchangeRate; // Tenth's of dB: 30/40/50
        public PropOnOff_t Dos3ThresholdEnable; // if TRUE, only levels > ThresholdLevel get added to NP accumulation
        public float Dos3ThresholdLevel; // Enable will np accumulate noise below this level
        public float Dos3CriterionLevel;
        public Int32 Dos3CriterionTime; // sec	
        public float Dos3ShiftTime;        // Sec ... time offset from dose start to run time cal (or fit check)

        public PropOnOff_t Dos4Enable;
        public Int32 Dos4ConfigSelect; // Spartan/MWD - int, 1 - 16. Stores a root config selecton number.
                                       // User lists of Doses 1 - 16 - Important because the properties may be accessed from the Local Data file
        public DoseMode_t Dos4Mode;
        [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 16)]
        public string Dos4Title;
        public FreqWeighting_t Dos4FrequencyWeighting;   // A/C/Z
        public DetectorSelect_t Dos4TimeWeighting;    // fast/slow
        public PeakWeighting_t Dos4PeakWeighting;
        public ExchangeRateId_t Dos4ExchangeRate; // Tenth's of dB: 30/40/50
        public PropOnOff_t Dos4ThresholdEnable; // if TRUE, only levels > ThresholdLevel get added to NP accumulation
        public float Dos4ThresholdLevel; // Enable will np accumulate noise below this level
        public float Dos4CriterionLevel;
        public Int32 Dos4CriterionTime; // sec	
        public float Dos4ShiftTime;        // Sec ... time offset from dose start to run time cal (or fit check)

        public PropOnOff_t Alarm1Enable;
        public PropOnOff_t Alarm1LEDIndicator;
        public DosAlarmSrc_t Alarm1Source;
        public float Alarm1ActionLevel;
        public float Alarm1LimitLevel;
        
        public PropOnOff_t Alarm2Enable;
        public PropOnOff_t Alarm2LEDIndicator;
        public DosAlarmSrc_t Alarm2Source;
        public float Alarm2ActionLevel;
        public float Alarm2_LimitLevel;
        
        public PropOnOff_t TimeHistoryEnable;
        /// <summary>
        /// A period enum, not a raw number of seconds.
        /// </summary>
        public DosTimeHistPeriod_t TimeHistoryPeriod;	// If enabled, interval in seconds ... 10 is default
        public UInt32 TimeHistoryFlags;

        // Octave band analysis
        public PropOnOff_t OBAEnable;
        public FreqWeighting_t OBAFreqWeight;   // A/C/Z
        public PropOnOff_t EventSoundRecEnable;
        // OBA Trigger Source from SPL or Peak 1 ... 3, fixed to SPL
        public UInt32 SoundRecTrigSrc;
        public float SoundRecTrigLvl;	        // in dB
        public UInt32 SoundRecMinInterval;		// minimum time between records
        public UInt32 SoundRecEventPeriod;		// Duration of sound record onceddd started, in seconds
        public UInt32 SoundRecPreEventPeriod;	// record before event in Seconds
        // Triggers
        public float  SPL1;		            // def level in dB for SPL threshold
        public float SPL2;
        public float Peak1;		            // def level in dB for peak threshold
        public float Peak2;
        public float Peak3;
        public PropOnOff_t AutoCalEnable;
        public TimerMode_t TimerMode;
        public UInt32 TimerStartDate;
        public UInt32 TimerStopDate;
        public Int32 Timer1StartTime;
        public Int32 Timer1StopTime;
        public PropOnOff_t Timer2Enable;
        public Int32 Timer2StartTime;
        public Int32 Timer2StopTime;
        public PropOnOff_t Timer3Enable;
        public Int32 Timer3StartTime;
        public Int32 Timer3StopTime;
        public Int32 TimedStopDuration;
        public PropOnOff_t DailyTimerMerge;		// for daily cycle, leave run going from end to start

        /// <summary>
        /// Upgrades V1 by name. The only type change is CriterionTime, which V1 holds as a float,
        /// and every V1 field must exist in V2.
        /// </summary>
        public static explicit operator MeasSettingsSpartanV2_t(MeasSettingsSpartanV1_t v)
        {
            object up = v;
            object down = new MeasSettingsSpartanV2_t();

            Type inType = typeof(MeasSettingsSpartanV1_t);
            var outType = typeof(MeasSettingsSpartanV2_t);
            foreach (var upField in inType.GetFields())
            {
                var downField = outType.GetField(upField.Name);
                // Matches all four DosNCriterionTime fields by substring. A new field whose name
                // contains "CriterionTime" would also take this path and must be a float in V1.
                if (upField.Name.Contains("CriterionTime"))
                {
                    var val = (float)upField.GetValue(up);
                    // Convert.ToInt32 rounds halves to even, so 2.5 becomes 2 and 3.5 becomes 4. A
                    // value outside the Int32 range throws OverflowException.
                    downField.SetValue(down, Convert.ToInt32(val));
                }
                else
                {
                    downField.SetValue(down, upField.GetValue(up));
                }
            }
            return (MeasSettingsSpartanV2_t)down;
        }

        /// <summary>
        /// Downgrades the current layout to V2, copying only the fields V2 defines. Each of them
        /// must exist in MeasSettingsSpartan_t under the same name.
        /// </summary>
        public static explicit operator MeasSettingsSpartanV2_t(MeasSettingsSpartan_t v)
        {
            // Boxed so that SetValue writes into the returned value rather than a copy.
            object up = v;
            object down = new MeasSettingsSpartanV2_t();

            Type inType = typeof(MeasSettingsSpartanV2_t);
            var outType = typeof(MeasSettingsSpartan_t);
            foreach (var upField in inType.GetFields())
            {
                var downField = outType.GetField(upField.Name);
                // Where the enum types differ between layouts, the raw number is looked up in the
                // V2 enum. A number with no member there leaves the V2 default.
                if (upField.FieldType.IsEnum && upField.FieldType != downField.FieldType)
                {
                    var val = downField.GetValue(up);
                    var name = Enum.GetName(upField.FieldType, (int)val);
                    if (!string.IsNullOrEmpty(name))
                    {
                        upField.SetValue(down, Enum.Parse(upField.FieldType, name));
                    }
                }
                else
                {
                    upField.SetValue(down, downField.GetValue(up));
                }
            }
            return (MeasSettingsSpartanV2_t)down;
        }
    }
    #endregion
}
