/*
 * Integer codes 0 to 10 for tab kinds. Unknown is 0, the enum's default.
 */
namespace BrireTo.SDK.LorvaDex.Core
{
	public enum TabType: int
	{
		Unknown = 0,
		Setup = 1,
		CalHistory = 2,
		AudCal = 3,
		Meter = 4,
		Import = 5,
		Fft = 6,
		Xlsx = 7,
		Collection = 8,
		Project = 9,
		Help = 10
	}
}
