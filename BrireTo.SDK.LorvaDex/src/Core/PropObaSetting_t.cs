namespace BrireTo.SDK.LorvaDex.Core
{
	/// <summary>
	/// Values are 0, 1 and 2, since each member is the one before plus one.
	/// </summary>
	public enum PropObaSetting_t
	{
		PROP_OFF = 0,
		PROP_11 = (PROP_OFF + 1),	// default ANSI S1.11
		PROP_13 = (PROP_11 + 1),	// ANSI S1.13
		PROP_0 = PROP_OFF
	};
}
