/*
 * System settings fields in fixed declaration order, from a user-defined name through a
 * calibration level.
 */
using System;
using System.Runtime.InteropServices;

namespace BrireTo.SDK.LorvaDex.Core
{
	[Serializable]
	public struct SysSettingsSpartanNoAdmin_t : Interface.ISupportByteArrayConversion
	{
		/// <summary>
		/// ByValTStr with SizeConst 16 holds at most 15 characters plus a terminator, and
		/// BLEAuthKey has the same limit.
		/// </summary>
		[MarshalAs(UnmanagedType.ByValTStr, SizeConst = 16)]
		public string UserDefinedName;
		public DateFormatSpartan_t DateFormat;
		public float NoiseLevel;
		public float dBReference;
		public Legacy.Language Language;
		public Legacy.DecimalFormat DecimalChar;
		public DosAutoOff_t AutoOffTime;
		// Bluetooth authentication key
		[MarshalAs(UnmanagedType.ByValTStr, SizeConst = 16)]
		public string BLEAuthKey;
		public float CalLevel;
	}
}
