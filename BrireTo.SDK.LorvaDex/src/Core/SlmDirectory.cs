/*
 * Selects one of two directories: Data is 0 and Setup is 1.
 */
namespace BrireTo.SDK.LorvaDex.Core
{
	public enum SlmDirectory: int
	{
		Data = 0,
		Setup = 1
	}
}
