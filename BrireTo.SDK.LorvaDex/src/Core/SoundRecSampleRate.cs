/*
 * The values are indices 0 to 3 and not rates: R48kHz is 0 and R8kHz is 3.
 */
namespace BrireTo.SDK.LorvaDex.Core
{
	public enum SoundRecSampleRate
	{
		R48kHz = 0,
		R24kHz = 1,
		R16kHz = 2,
		R8kHz = 3,
	}
}
