/*
 * A, C and Z are numbered 0, 1 and 2, the same numbering as PeakWeighting_t.
 */
namespace BrireTo.SDK.LorvaDex.Core
{
	public enum SpartanWeighting : int
	{
		A = 0,
		C = 1,
		Z = 2
	}
}
