namespace BrireTo.SDK.BraviRa.Utilities
{
    /// <summary>
    /// Inner messages the connection server daemon process sends/receives to/from the connection layer.
    /// </summary>
    public static class ConnectionServerResponses
    {
        /// <summary>
        /// Sent when a meter is added
        /// </summary>
        public const string METERS_ADDED = "added";
        /// <summary>
        /// Sent when a meeter is removed
        /// </summary>
        public const string METERS_REMOVED = "removed";
        /// <summary>
        /// Sent when a full report is requested
        /// </summary>
        public const string FULL_METER_REPORT = "full";
        /// <summary>
        /// The misspelt name is public API, so renaming it would break callers.
        /// </summary>
        public const string ENDPOINT_RESOVLED = "resolved";
        public const string ERROR = "error";
        /// <summary>
        /// The wire values are case-sensitive strings and must match those used by the daemon.
        /// </summary>
        public const string DUPLICATE_FOUND = "duplicate_found";
        public const string DFU_METER_FOUND = "dfu";
        public const string DOWNLOAD_PROGRESS = "progress";
        public const string DISCOVERED = "discovered";
        public const string PING_RESULT = "pingResult";
        public const string METER_IN_BOOT_LOADER = "meterInBootLoader";
        public const string PAUSE_AUTO_DOWLOADS = "pauseAutodownload";
        public const string RESUME_AUTO_DOWLOADS = "resumeAutodownload";
    }
}
