using System;

namespace BrireTo.SDK.LorvaDex.Core
{
	/// <summary>
	/// FullStatus = 3 is LegacyMin | LegacyPage.
	/// </summary>
	[Flags]
	public enum StatusInfoFlag: UInt32
	{
		LegacyMin = 0x00000001,
		LegacyPage = 0x00000002,
		FullStatus = 0x00000003,
		Conn = 0x00000004,
		DevicePanel = 0x00000008,
		/// <summary>
		/// ~0U &gt;&gt; 1 is 0x7FFFFFFF: every bit except the top one.
		/// </summary>
		AllStatus = ~0U >> 1,
		// The parts of a status the connection layer asks for by name.
		GSI_FLG_ERROR_INFO = 0x00000010,
		GSI_FLG_DEVICE_INFO = 0x00000020,
		GSI_FLG_MEMORY_INFO = 0x00000040,
		ComponentVersion = 0x00000080
	}
}
