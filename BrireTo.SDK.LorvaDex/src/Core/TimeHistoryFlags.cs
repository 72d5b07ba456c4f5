/*
 * Condition bits held in a UInt32: bits 0 to 16 name conditions, bits 17 to 30 are FUTURE_
 * placeholders and bit 31 is PRE_RUN, all combined with OR. Example: 0x00000011 is OVERLOAD with
 * START.
 */
using System;

namespace BrireTo.SDK.LorvaDex.Core
{
	[Flags]
	public enum TimeHistoryFlags : UInt32
	{
		NONE			= 0x00000000,
		OVERLOAD		= 0x00000001,
		MOTION			= 0x00000002,
		BUMP			= 0x00000004,
		PAUSED			= 0x00000008,
		START			= 0x00000010,
		STOP			= 0x00000020,
		SREC			= 0x00000040,
		A1_ACT_TRIG		= 0x00000080,
		A1_LIM_TRIG		= 0x00000100,
		A2_ACT_TRIG		= 0x00000200,
		A2_LIM_TRIG		= 0x00000400,
		SAMPLES_ERR		= 0x00000800,
		PARTIAL			= 0x00001000,
		USB_POWERED		= 0x00002000,
		QI_POWERED		= 0x00004000,
		EXT_V_POWERED	= 0x00008000,
		DATA_INVALID    = 0x00010000,

		FUTURE_17		= 0x00020000,
		FUTURE_18		= 0x00040000,
		FUTURE_19		= 0x00080000,
		FUTURE_20		= 0x00100000,
		FUTURE_21		= 0x00200000,
		FUTURE_22		= 0x00400000,
		FUTURE_23		= 0x00800000,

		FUTURE_24		= 0x01000000,
		FUTURE_25		= 0x02000000,
		FUTURE_26		= 0x04000000,
		FUTURE_27		= 0x08000000,
		FUTURE_28		= 0x10000000,
		FUTURE_29		= 0x20000000,
		FUTURE_30		= 0x40000000,
		/// <summary>
		/// PRE_RUN uses bit 31, which the unsigned base type allows. NONE (0) means no bit is set.
		/// </summary>
		PRE_RUN			= 0x80000000
	}
}
