/*
 * Option bits 0 through 7, combined with OR. Unlike most enums here, each DisplayString passes its
 * label as the first argument instead of through Name.
 */
using System;

namespace BrireTo.SDK.LorvaDex.Core
{
	[Flags]
	public enum SpartanOption: uint
	{
		[DisplayString("Octave Band Analysis", DisplayStringType.DisplayString)]
		Oba		=	0x00000001,
		[DisplayString("Sound Recording", DisplayStringType.DisplayString)]
		Sound	=	0x00000002,
		[DisplayString("Community Noise", DisplayStringType.DisplayString)]
		Community = 0x00000004,
		[DisplayString("No BLE", DisplayStringType.DisplayString)]
		NoBle	=	0x00000008,
		[DisplayString("Dosimeter", DisplayStringType.DisplayString)]
		Dose	=	0x00000010,
		[DisplayString("LTEM+GPS", DisplayStringType.DisplayString)]
		IoT		=	0x00000020,
		[DisplayString("Agency Approval", DisplayStringType.DisplayString)]
		Approval =	0x00000040,
		/// <summary>
		/// Example: Oba | Dose is 0x11. Qpr, at 0x80, is the highest bit used.
		/// </summary>
		[DisplayString("QPR", DisplayStringType.DisplayString)]
		Qpr		=	0x00000080
	}
}
