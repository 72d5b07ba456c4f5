namespace BrireTo.SDK.LorvaDex.Core
{
	/// <summary>
	/// Values for the sound recording sample rate in the X21 API.
	/// </summary>
	public enum SoundRecSampleRateX21
	{
		/// <summary>
		/// Same numbering as SoundRecSampleRate.
		/// </summary>
		SR_SAMPLE_RATE_48KHZ = 0,
		SR_SAMPLE_RATE_24KHZ = 1,
		SR_SAMPLE_RATE_16KHZ = 2,
		SR_SAMPLE_RATE_8KHZ = 3
	}
}
