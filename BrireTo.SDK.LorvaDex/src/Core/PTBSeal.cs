/*
 * Bit flags combined with OR. Valid is zero, so a value equals Valid only when no bit is set.
 * ParseError stands apart at bit 23.
 */
using System;

namespace BrireTo.SDK.LorvaDex.Core
{
	[Flags]
	public enum PTBSeal : uint
	{
		Valid = 0,
		Option = 0x00000001,
		Firmware = 0x00000002,
		Mode = 0x00000004,
		Preamp = 0x00000008,
		Mic = 0x00000010,
		NF30 = 0x00000020,
		Calibration = 0x00000040,
		Sensitivity = 0x00000080,
		MicCorrection = 0x00000100,
		Merged = 0x00000200,
		Hardware = 0x00000400,

		ParseError = 0x00800000,
	}
}
