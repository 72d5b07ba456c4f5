/*
 * Peak weighting choice, numbered implicitly from 0: A is 0, C is 1 and Z is 2.
 */
namespace BrireTo.SDK.LorvaDex.Core
{
	public enum PeakWeighting_t
	{
		[DisplayString("", DisplayStringType.DisplayString, Name = "A")]
		PEAKWT_A = 0,
		[DisplayString("", DisplayStringType.DisplayString, Name = "C")]
		PEAKWT_C,
		[DisplayString("", DisplayStringType.DisplayString, Name = "Z")]
		PEAKWT_Z
	}
}
