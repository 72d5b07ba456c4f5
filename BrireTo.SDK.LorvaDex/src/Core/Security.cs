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
		AuthRequired = OpenGuest + 1,
		// The names the connection layer uses: authenticated over WPA is its own level.
		None = Off,
		SSL = SslRequired,
		Ssl = SslRequired,
		Authenticated = AuthRequired,
		AuthenticatedWpa = AuthRequired + 1
	}
}
