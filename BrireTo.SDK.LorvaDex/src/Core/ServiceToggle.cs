/*
 * Three-way request: 0 leaves the state unchanged, 1 enables and 2 disables.
 */
namespace BrireTo.SDK.LorvaDex.Core
{
	public enum ServiceToggle : int
	{
		Unchanged = 0,
		Enable = 1,
		Disable = 2
	}
}
