/*
 * Time-history period choices. Positive members give the period in seconds, such as Period_15_MIN
 * = 15 × 60 = 900 and Period_1_HR = 3600. Period_Off and Period_100_MS are negative markers, so
 * any arithmetic that treats the value as seconds must handle those two separately. Every member
 * except Period_Off carries an EnumAlternate with the same first four arguments.
 */
using System;

namespace BrireTo.SDK.LorvaDex.Core
{
	public enum SpartanTimeHistoryPeriod : int
	{
		/// <summary>
		/// Period_Off is the only member with no EnumAlternate, and its DisplayString passes the
		/// key as the first argument.
		/// </summary>
		[DisplayString("GIDS_off", DisplayStringType.DisplayString)]
		Period_Off = -10000,
		/// <summary>
		/// The value -1000 is not a count of seconds. This member's EnumAlternate sets Value = 0
		/// and Visible = false, and it is the only one that lists MeterTypes, five of them.
		/// </summary>
		[EnumAlternate("0.0", 0, true, new Legacy.MeterType[] { }, Value = 0, Visible = false, MeterTypes = new Legacy.MeterType[] { Legacy.MeterType.M721, Legacy.MeterType.M821, Legacy.MeterType.M730, Legacy.MeterType.MWD730, Legacy.MeterType.M730IS })]
		[DisplayString("", DisplayStringType.DisplayString, Name = "100 ms")]
		Period_100_MS = -1000,
		/// <summary>
		/// Period_1_S sets Value = 0 and leaves Visible unset. From Period_2_S on, each member's
		/// first EnumAlternate sets Visible = false.
		/// </summary>
		[EnumAlternate("0.0", 0, true, new Legacy.MeterType[] { }, Value = 0)]
		[DisplayString("", DisplayStringType.DisplayString, Name = "1 s")]
		Period_1_S = 1,
		[EnumAlternate("0.0", 0, true, new Legacy.MeterType[] { }, Visible = false)]
		[DisplayString("", DisplayStringType.DisplayString, Name = "2 s")]
		Period_2_S = 2,
		[EnumAlternate("0.0", 0, true, new Legacy.MeterType[] { }, Visible = false)]
		[DisplayString("", DisplayStringType.DisplayString, Name = "5 s")]
		Period_5_S = 5,
		[EnumAlternate("0.0", 0, true, new Legacy.MeterType[] { }, Visible = false)]
		[DisplayString("", DisplayStringType.DisplayString, Name = "10 s")]
		Period_10_S = 10,
		[EnumAlternate("0.0", 0, true, new Legacy.MeterType[] { }, Visible = false)]
		[DisplayString("", DisplayStringType.DisplayString, Name = "15 s")]
		Period_15_S = 15,
		[EnumAlternate("0.0", 0, true, new Legacy.MeterType[] { }, Visible = false)]
		[DisplayString("", DisplayStringType.DisplayString, Name = "30 s")]
		Period_30_S = 30,
		/// <summary>
		/// Period_1_MIN is the only member with two EnumAlternate attributes. The second gives
		/// Version "1.050" and Value = 4, with no Visible setting.
		/// </summary>
		[EnumAlternate("0.0", 0, true, new Legacy.MeterType[] { }, Visible = false)]
		[EnumAlternate("0.0", 0, true, new Legacy.MeterType[] { }, Version = "1.050", Value = 4)]
		[DisplayString("", DisplayStringType.DisplayString, Name = "1 min")]
		Period_1_MIN = 60,
		[EnumAlternate("0.0", 0, true, new Legacy.MeterType[] { }, Visible = false)]
		[DisplayString("", DisplayStringType.DisplayString, Name = "2 min")]
		Period_2_MIN = 120,
		[EnumAlternate("0.0", 0, true, new Legacy.MeterType[] { }, Visible = false)]
		[DisplayString("", DisplayStringType.DisplayString, Name = "5 min")]
		Period_5_MIN = 300,
		[EnumAlternate("0.0", 0, true, new Legacy.MeterType[] { }, Visible = false)]
		[DisplayString("", DisplayStringType.DisplayString, Name = "10 min")]
		Period_10_MIN = 600,
		[EnumAlternate("0.0", 0, true, new Legacy.MeterType[] { }, Visible = false)]
		[DisplayString("", DisplayStringType.DisplayString, Name = "15 min")]
		Period_15_MIN = 900,
		[EnumAlternate("0.0", 0, true, new Legacy.MeterType[] { }, Visible = false)]
		[DisplayString("", DisplayStringType.DisplayString, Name = "30 min")]
		Period_30_MIN = 1800,
		[EnumAlternate("0.0", 0, true, new Legacy.MeterType[] { }, Visible = false)]
		[DisplayString("", DisplayStringType.DisplayString, Name = "1 h")]
		Period_1_HR = 3600
	}
}
