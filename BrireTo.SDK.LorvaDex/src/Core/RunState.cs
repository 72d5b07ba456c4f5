namespace BrireTo.SDK.LorvaDex.Core
{
	public enum RunState: int
	{
		/// <summary>
		/// -1 means no state is known; 0 is kept for Error.
		/// </summary>
		None = -1,
		Error = 0, // failed underlying process
		Initializing = 1,
		Stopped = 2,	// legacy clients only - failed to update, need disconnect/reconnect
		StopReset = 3,
		StopStored = 4,
		Waiting = 5,
		Running = 6,
		Paused = 7,
		Sleeping = 8,
		Calibrating = 9,
		Recording = 10,
		RecordDone = 11,
		Playing = 12,
		CheckingCal = 13,
		/// <summary>
		/// Numbers are sent by the meter, so existing values must not be renumbered.
		/// </summary>
		USBRC0 = 14,
		WaitFileRecovery = 15,
		Maintenance = 16,
		RestorePrev = 17
	}
}
