/*
 * Bit mask recording which parts of a file failed to parse. Each named member owns one bit, from
 * 0x00000001 up to 0x00100000, so several failures combine with OR. Each one carries a
 * DisplayString whose Name is a GIDS_ key, or literal text for OBA, LNs, Ln Config and Custom
 * Report Settings.
 */
using System;

namespace BrireTo.SDK.LorvaDex.Core
{
	[Flags]
	public enum ParseError : uint
	{
		/// <summary>
		/// Because None is zero, HasFlag(ParseError.None) returns true for every value, so compare
		/// with None to test for no failures.
		/// </summary>
		None = 0,
		[DisplayString("", DisplayStringType.DisplayString, Name = "GIDS_deviceInfo")]
		DeviceInfo = 0x00000001,
		[DisplayString("", DisplayStringType.DisplayString, Name = "GIDS_systemSettings")]
		SystemSettings = 0x00000002,
		[DisplayString("", DisplayStringType.DisplayString, Name = "GIDS_measurementSettings")]
		MeasSettings = 0x00000004,
		[DisplayString("", DisplayStringType.DisplayString, Name = "GIDS_overall")]
		Overall = 0x00000008,
		[DisplayString("", DisplayStringType.DisplayString, Name = "OBA")]
		OBA = 0x00000010,
		[DisplayString("", DisplayStringType.DisplayString, Name = "GIDS_Exceedances")]
		Excd = 0x00000020,
		[DisplayString("", DisplayStringType.DisplayString, Name = "LNs")]
		Ln = 0x00000040,
		[DisplayString("", DisplayStringType.DisplayString, Name = "GIDS_daily")]
		Daily = 0x00000080,
		[DisplayString("", DisplayStringType.DisplayString, Name = "GIDS_profile")]
		ProfileData = 0x00000100,
		/// <summary>
		/// Example: 0x00000204 has MeasSettings (0x04) and PreCal (0x200) set together.
		/// </summary>
		[DisplayString("", DisplayStringType.DisplayString, Name = "GIDS_preCalibration")]
		PreCal = 0x00000200,
		[DisplayString("", DisplayStringType.DisplayString, Name = "GIDS_postCalibration")]
		PostCal = 0x00000400,
		[DisplayString("", DisplayStringType.DisplayString, Name = "GIDS_rangeData")]
		RangeData = 0x00000800,
		[DisplayString("", DisplayStringType.DisplayString, Name = "GIDS_DeviceDescription")]
		DeviceDesc = 0x00001000,
		[DisplayString("", DisplayStringType.DisplayString, Name = "GIDS_agencyApproval")]
		AgencyApproval = 0x00002000,
		[DisplayString("", DisplayStringType.DisplayString, Name = "GIDS_NOTE")]
		Note = 0x00004000,
		[DisplayString("", DisplayStringType.DisplayString, Name = "GIDS_measurement")]
		MeasAnyData = 0x00008000,
		[DisplayString("", DisplayStringType.DisplayString, Name = "GIDS_timeHistory")]
		TimeHistory = 0x00010000,
		[DisplayString("", DisplayStringType.DisplayString, Name = "GIDS_sessionLog")]
		SessionLog = 0x00020000,
		[DisplayString("", DisplayStringType.DisplayString, Name = "GIDS_soundRecords")]
		SoundRec = 0x00040000,	// X21
		[DisplayString("", DisplayStringType.DisplayString, Name = "Ln Config")]
		LnConfig = 0x00080000,
		/// <summary>
		/// CustomReportSettings holds the highest bit in use. The uint base leaves bits 0x00200000
		/// through 0x80000000 free.
		/// </summary>
		[DisplayString("", DisplayStringType.DisplayString, Name = "Custom Report Settings")]
		CustomReportSettings = 0x00100000
	}
}
