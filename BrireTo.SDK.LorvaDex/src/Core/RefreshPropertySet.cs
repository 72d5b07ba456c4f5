/*
 * Flags choosing which settings to refresh. Both equals Measurement OR System, 0x03.
 */
using System;

namespace BrireTo.SDK.LorvaDex.Core
{
	[Flags]
	public enum RefreshPropertySet
	{
		None 			= 0,
		Measurement		= 0x01,
		System			= 0x02,
		Both			= 0x03
	}
}
