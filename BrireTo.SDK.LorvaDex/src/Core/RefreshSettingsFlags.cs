/*
 * Same bits as RefreshPropertySet, but with no combined member.
 */
using System;

namespace BrireTo.SDK.LorvaDex.Core
{
	[Flags]
	public enum RefreshSettingsFlags
	{
		None = 0,
		Measurement = 0x01,
		System = 0x02
	}
}
