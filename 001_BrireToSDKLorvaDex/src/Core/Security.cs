namespace BrireTo.SDK.LorvaDex.Core
{
	/// <summary>
	/// Each value is the one before plus one, giving 0 to 3.
	/// </summary>
	public enum Security : int
	{
		Off = 0,
		SslRequired = Off + 1,
		OpenGuest = SslRequired + 1,
		AuthRequired = OpenGuest + 1
	}
}
