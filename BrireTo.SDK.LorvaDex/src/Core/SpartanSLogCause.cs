/*
 * Sixteen-bit cause codes numbered 0 to 5, from Remote to Event.
 */
namespace BrireTo.SDK.LorvaDex.Core
{
	public enum SpartanSLogCause : ushort
	{
		Remote = 0,
		Local = 1,
		Timer = 2,
		Power = 3,
		Memory = 4,
		Event = 5
	}
}
