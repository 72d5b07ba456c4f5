using System;

namespace BrireTo.SDK.LorvaDex.Core
{
	/// <summary>
	/// This enumerator contains values for the Random Incidence Correction. 
	/// </summary>
	/// <remarks>
	/// The first word is the un-adjusted value of the microphone, while the second word the desired sensitivity. For example, FF:RI would mean
	/// the value of the microphone if free-field, but the user wants random incidence.
	/// </remarks>
	public enum RICorrections
	{
		/// <summary>
		/// Off carries no display string, so any display lookup has to deal with it on its own.
		/// </summary>
		Off,
		[DisplayString("", DisplayStringType.DisplayString, Name = "FF:FF")]
		FF_FF,
		[DisplayString("", DisplayStringType.DisplayString, Name = "FF:RI")]
		FF_RI,
		[DisplayString("", DisplayStringType.DisplayString, Name = "FF:RI 2116")]
		FF_RI_2116,
		[DisplayString("", DisplayStringType.DisplayString, Name = "FF:FF 2116")]
		FF_FF_2116,
		[DisplayString("", DisplayStringType.DisplayString, Name = "FF:90 2116")]
		FF_90_2116
	};
}
