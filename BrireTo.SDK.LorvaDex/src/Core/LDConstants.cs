/*
 * Holds fixed values used across the SDK: date and time formats, unit factors, limits, model
 * display names, ports, export format names and acoustic reference values. Most are private static
 * fields read through public static properties. The static constructor runs once, after every
 * field initializer, and reassigns a subset of those fields, so for that subset its value is the
 * one callers see. The 831C, LxT and LxTse model names, which gain trademark signs, are examples.
 * Apart from that constructor, nothing in the class writes a field.
 */
using System;

namespace BrireTo.SDK.LorvaDex.Core
{
	public class LDConstants
	{
		/// <summary>
		/// These are custom DateTime format strings. HH is a 24-hour clock and MMM is the current
		/// culture's abbreviated month name. An unescaped '/' is replaced by the culture's date
		/// separator, so output can differ from the literal text.
		/// </summary>
		private static readonly string s_defaultTimeFormat = "HH:mm:ss";
		private static readonly string s_defaultDateFormat = "yyyy/MM/dd";
		private static readonly string s_defaultDateTimeFormat = "yyyy/MM/dd HH:mm:ss";
		private static readonly string s_defaultStatusDateTimeFormat = "dd MMM yyyy HH:mm:ss";
		/// <summary>
		/// -99.94f is not exact in binary. Compare readings against InvalidVal itself, because
		/// widening it to double does not equal the double literal -99.94.
		/// </summary>
		private static readonly float s_invalidVal = -99.94f;
		private static readonly int s_hoursPerDay = 24;
		private static readonly int s_secondsPerMinute = 60;
		private static readonly int s_secondsPerHour = 3600;
		/// <summary>
		/// Derived from s_secondsPerHour: 3600 × 8 = 28800, 3600 × 40 = 144000 and 3600 × 24 =
		/// 86400.
		/// </summary>
		private static readonly int s_secondsPer8Hours = s_secondsPerHour * 8;
		private static readonly int s_secondsPer40Hours = s_secondsPerHour * 40;
		private static readonly int s_secondsPerDay = s_secondsPerHour * 24;
		private static readonly uint s_milliPerSecond = 1000;
		private static readonly uint s_subSecondThFactor = 10000;
		private static readonly uint s_microPerMilli = 1000;
		private static readonly uint s_microPerSecond = 1000000;
		/// <summary>
		/// DateTime subtraction ignores Kind, so seconds measured from this UTC epoch are true Unix
		/// seconds only when the other operand is also a UTC time.
		/// </summary>
		private static readonly DateTime s_epoch = new DateTime(1970, 1, 1, 0, 0, 0, DateTimeKind.Utc);
		/// <summary>
		/// 1,048,000 rows is just under the 1,048,576 (2^20) rows an .xlsx worksheet can hold.
		/// </summary>
		private static readonly int s_maxExcelRows = 1048000;
		private static readonly float s_maxdB = 150;

		///<summary>
		/// Gets the floating fudge factor.
		///</summary>
		public static float FloatFudgeFactor { get; }= 0.00001f;

		/// <summary>
		/// Gets the min float value.
		/// </summary>
		private const float _meterMinFloatValue = 0.000000001f;
		/// <summary>
		/// Returns the private const 1e-9f. Together with MeterMaxFloatValue (1e9), it spans 18
		/// orders of magnitude.
		/// </summary>
		public static float MeterMinFloatValue => _meterMinFloatValue;

		/// <summary>
		/// Gets the max float value.
		/// </summary>
		private const float _meterMaxFloatValue = 1000000000;
		public static float MeterMaxFloatValue => _meterMaxFloatValue;

		private static readonly string s_newMeterString = "New_Meter";
		private static readonly int s_browserButtonsHeight = 50;

		private static readonly double s_fishSELThreshold = 150.0;
		private static readonly double s_maxValidWindSpeed = 500;

		private static readonly int s_spreadsheetDefaultLastColumn = 7;
		private static readonly int s_marineMammalsEventTriggerLevel = 175;
		private static readonly int s_marineMammalsPrePeakTime = 50;
		private static readonly int s_marineMammalsPostPeakTime = 250;
		/// <summary>
		/// The initial texts for 831C, LxT and LxTse are replaced in the static constructor with
		/// versions that carry trademark signs. The properties therefore never return the plain
		/// texts written here.
		/// </summary>
		private static readonly string s_modelName831 = "Model 831";
		private static readonly string s_modelNameHVM200 = "HVM200";
		private static readonly string s_modelNameHVM100 = "HVM100";
		private static readonly string s_modelName730 = "Spartan 730";
		private static readonly string s_modelName730IS = "Spartan 730IS";
		private static readonly string s_modelNameWD730 = "WD-730";
		private static readonly string s_modelName821 = "Spartan 821";
		private static readonly string s_modelName721 = "Spartan 721";
		private static readonly string s_modelName831C = "SoundAdvisor Model 831C";
		private static readonly string s_modelNameLxT = "SoundTrack LxT";
		private static readonly string s_modelNameLxTse = "SoundExpert LxT";
		private static readonly string s_modelName821se = "SoundExpert 821";
		private static readonly string s_modelName721se = "SoundExpert 721";
		private static readonly string s_modelNameX21se = "SoundExpert 721/821";
		private static readonly string s_modelNameX21 = "Spartan 721/821";
		private static readonly string s_modelName831IntEt = "831-INT-ET";
		private static readonly string s_modelNameNMS044 = "NMS044";
		private static readonly string s_modelNameNMS045 = "NMS045";
		private static readonly string s_utilityNameG4 = "G4 LD Utility";
		private static readonly string s_audCal = "AudCal";
		private static readonly string s_metersHeader = "Meters";
		private static readonly string s_projectsHeader = "Projects";

		// Port ranges conform to current standards. Network ports
		// do not exceed 65535.
		/// <summary>
		/// Default Secure port is 443
		/// </summary>
		public static ushort DefaultSecurePort => DefaultSecurePort_;
		/// <summary>
		/// Default Non-Secure port is 80
		/// </summary>
		public static ushort DefaultNonSecurePort => DefaultNonSecurePort_;
		/// <summary>
		/// Default port for localhost is 2550
		/// </summary>
		public static ushort DefaultLocalhostBasePort => DefaultLocalhostBasePort_;

		// Named ushort constants use an underbar to avoid name conflicts
		public const ushort DefaultSecurePort_ = 443;
		/// <summary>
		/// Because these values are public const, they are compiled into any code that references
		/// them. A changed value reaches that code only after it is rebuilt, whereas reads through
		/// the properties always get this assembly's value.
		/// </summary>
		public const ushort DefaultNonSecurePort_ = 80;
		public const ushort DefaultLocalhostBasePort_ = 2550;

		private static readonly int s_maxSettingsNameLenOnMeterWithoutExtension = 10;
		private static readonly string s_ipV4Localhost = "127.0.0.1";
		private static readonly string s_localhostName = "localhost";
		private static readonly string s_xlsx = "XLSX";
		private static readonly string s_csv = "CSV";
		private static readonly string s_json = "JSON";

		private static readonly string s_dBre20uPa = "dB re 20 uPa";
		private static readonly string s_mVPa = "mV/Pa";

		/// <summary>
		/// This is (20e-6)^2 = 4e-10, twenty micropascals squared.
		/// </summary>
		private static readonly double s_20MicroPaSquared = 0.0000000004;

		private static readonly string s_x21MarkerChar = "^";

		private static readonly int s_numWeights = 3;
		private static readonly int s_fullOctaveBins = 12;
		/// <summary>
		/// 36 is three times FullOctaveBins (12).
		/// </summary>
		private static readonly int s_thirdOctaveBins = 36;

		// Late updates to Constants.
		private static readonly float _validPTBSeal = 0x42;
		/// <summary>
		/// Only the low 24 bits are set, so ANDing a uint with SealStateMask keeps those bits and
		/// clears the top 8.
		/// </summary>
		private static readonly uint _sealStateMask = 0xffffff;
		private static readonly int _twoDecimals = 2;

		/// <summary>
		/// Readonly statics may be assigned only in initializers or here. Most assignments below
		/// repeat the initializer values, and s_subSecondThFactor is not touched.
		/// </summary>
		static LDConstants()
		{
			s_invalidVal = -99.94f;
			s_hoursPerDay = 24;
			s_secondsPerMinute = 60;
			s_secondsPerHour = 3600;
			// These run after every initializer, so s_secondsPerHour is already 3600 and the
			// results match the initializers.
			s_secondsPer8Hours = s_secondsPerHour * 8;
			s_secondsPer40Hours = s_secondsPerHour * 40;
			s_secondsPerDay = s_secondsPerHour * 24;
			s_milliPerSecond = 1000;
			s_microPerMilli = 1000;
			s_microPerSecond = 1000000;
			s_epoch = new DateTime(1970, 1, 1, 0, 0, 0, DateTimeKind.Utc);
			s_maxExcelRows = 1048000;
			s_maxdB = 150;
			s_numWeights = 3;
			s_fullOctaveBins = 12;
			s_thirdOctaveBins = 36;
			// This value, with the ™ sign, is what ModelName831C returns.
			s_modelName831C = "SoundAdvisor™ Model 831C";
			s_modelName831 = "Model 831";
			// LxT and LxTse likewise end up with their ® signs from here.
			s_modelNameLxT = "SoundTrack LxT®";
			s_modelNameLxTse = "SoundExpert® LxT";
			s_modelNameHVM200 = "HVM200";
			s_modelNameHVM100 = "HVM100";
			s_modelName730 = "Spartan 730";
		}

		/// <summary>
		/// These are get-only, so callers cannot change any value at run time.
		/// </summary>
		public static string DefaultTimeFormat => s_defaultTimeFormat;
		public static string DefaultDateFormat => s_defaultDateFormat;
		public static string DefaultDateTimeFormat => s_defaultDateTimeFormat;
		public static string DefaultStatusDateTimeFormat => s_defaultStatusDateTimeFormat;
		public static float InvalidVal => s_invalidVal;
		public static int HoursPerDay => s_hoursPerDay;
		public static int SecondsPerMinute => s_secondsPerMinute;
		public static int SecondsPerHour => s_secondsPerHour;
		public static int SecondsPer8Hours => s_secondsPer8Hours;
		public static int SecondsPer40Hours => s_secondsPer40Hours;
		public static int SecondsPerDay => s_secondsPerDay;
		public static uint MilliPerSecond => s_milliPerSecond;
		public static uint SubSecondThFactor => s_subSecondThFactor;
		public static uint MicroPerMilli => s_microPerMilli;
		public static uint MicroPerSecond => s_microPerSecond;
		public static DateTime Epoch => s_epoch;
		public static int MaxExcelRows => s_maxExcelRows;
		public static float MaxdB => s_maxdB;
		public static string NewMeterString => s_newMeterString;
		public static int BrowserButtonsHeight { get => s_browserButtonsHeight; }

		// Model and Utility names
		public static string ModelName831C => s_modelName831C;
		public static string ModelName831 => s_modelName831;
		public static string ModelNameLxT => s_modelNameLxT;
		public static string ModelNameLxTse => s_modelNameLxTse;
		public static string ModelNameHVM200 => s_modelNameHVM200;
		public static string ModelNameHVM100 => s_modelNameHVM100;
		public static string ModelName730 => s_modelName730;
		public static string ModelName730IS => s_modelName730IS;
		public static string ModelNameWD730 => s_modelNameWD730;
		public static string ModelName821 => s_modelName821;
		public static string ModelName721 => s_modelName721;
		public static string ModelName821se => s_modelName821se;
		public static string ModelName721se => s_modelName721se;
		public static string ModelNameX21 => s_modelNameX21;
		public static string ModelNameX21se => s_modelNameX21se;
		public static string ModelName831IntEt => s_modelName831IntEt;
		public static string ModelNameNMS044 => s_modelNameNMS044;
		public static string ModelNameNMS045 => s_modelNameNMS045;
		public static string UtilityNameG4 => s_utilityNameG4;
		public static string AudCal { get => s_audCal; }
		public static string MetersHeader { get => s_metersHeader; }
		public static string ProjectsHeader { get => s_projectsHeader; }

		/// <summary>
		/// Maximum length file name without extension can be on a project
		/// </summary>
		public static int MaxSettingsNameLenOnMeterWithoutExtension { get => s_maxSettingsNameLenOnMeterWithoutExtension; }
		public static string IPv4Localhost => s_ipV4Localhost;
		public static string LocalhostName => s_localhostName;

		public static string XLSX => s_xlsx;
		public static string CSV => s_csv;
		public static string JSON => s_json;

		public static string dBre20uPa => s_dBre20uPa;
		public static string mVPa => s_mVPa;

		public static double TwentyMicroPaSquared => s_20MicroPaSquared;

		public static double FishSELThreshold => s_fishSELThreshold;
		public static double MaxValidWindSpeed => s_maxValidWindSpeed;
		public static int MarineMammalsEventTriggerLevel => s_marineMammalsEventTriggerLevel;
		public static int MarineMammalsPrePeakTime => s_marineMammalsPrePeakTime;
		public static int MarineMammalsPostPeakTime => s_marineMammalsPostPeakTime;
		public static int SpreadsheetDefaultLastColumn => s_spreadsheetDefaultLastColumn;
		public static string X21_MARKER_CHAR => s_x21MarkerChar;

		public static int NumWeights => s_numWeights;

		public static int FullOctaveBins => s_fullOctaveBins;

		public static int ThirdOctaveBins => s_thirdOctaveBins;

		public static float ValidPTBSeal => _validPTBSeal;
		public static uint SealStateMask => _sealStateMask;
		public static int TwoDecimals => _twoDecimals;
	}
}
