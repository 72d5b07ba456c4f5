/*
 * LegacyMin and LegacyPage alias Fast (0) and Slow (1). The values are plain codes, not flags.
 */
namespace BrireTo.SDK.LorvaDex.Core
{
	public enum StatusInfo: int
	{
		Fast = 0,
		Slow = 1,
		LegacyMin = Fast,
		LegacyPage = Slow,
		Full = 2,
		Conn = 3,
		DevicePanel = 4,
		All = 5
	}
}
