/*
 * Sixteen-bit type codes numbered 0 to 7, from Run to Connect.
 */
namespace BrireTo.SDK.LorvaDex.Core
{
	public enum SpartanSLogType : ushort
	{
		Run = 0,
		Stop = 1,
		Pause = 2,
		Resume = 3,
		SoundRec = 4,
		VoiceNote = 5,
		Disconnect = 6,
		Connect = 7
	}
}
