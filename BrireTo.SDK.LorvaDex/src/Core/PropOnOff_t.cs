/*
 * Two-state setting stored as 0 for off and 1 for on, each with a DisplayString key.
 */
namespace BrireTo.SDK.LorvaDex.Core
{
	public enum PropOnOff_t
	{
		[DisplayString("", DisplayStringType.DisplayString, Name = "GIDS_disabled")]
		PROP_OFF = 0,
		[DisplayString("", DisplayStringType.DisplayString, Name = "GIDS_enabled")]
		PROP_ON = 1
	};
}
