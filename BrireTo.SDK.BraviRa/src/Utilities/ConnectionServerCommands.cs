namespace BrireTo.SDK.BraviRa.Utilities
{
    /// <summary>
    /// Inner messages the connection layer sends/receives to/from the connection server daemon process.
    /// </summary>
    public static class ConnectionServerCommands
    {
        /// <summary>
        /// Command for resending current devices
        /// </summary>
        public const string RESEND_ITEMS = "resend";
        /// <summary>
        /// Command for adding a hostname
        /// </summary>
        public const string ADD_HOST = "addHost";
        /// <summary>
        /// Command for shutting down the server
        /// </summary>
        public const string SHUTDOWN = "shutdown";
        /// <summary>
        /// Command for refreshing the list of devices
        /// </summary>
        public const string REFRESH_METERS = "refreshMeters";
        /// <summary>
        /// Command for new files (aka Export was clicked and new files are in HLD)
        /// </summary>
        public const string NEW_FILES = "newFiles";
        /// <summary>
        /// Command for excluding a certain probe from the list of probes.
        /// </summary>
        public const string EXCLUDE = "exclude";
        /// <summary>
        /// Command for excluding a certain probe from the list of probes for auto-downloads.
        /// </summary>
        public const string EXCLUDE_FOR_AUTODOWNLOAD = "excludeForAutoDownload";
        /// <summary>
        /// Command for setting the auto-download location for the AppData store.
        /// </summary>
        public const string SET_AUTODOWNLOAD = "setAutoDownload";
        /// <summary>
        /// Command for including a certain probe from the list of probles.
        /// </summary>
        public const string INCLUDE = "include";
        /// <summary>
        /// Command for including a certain probe from the list of probles for auto-downloads.
        /// </summary>
        public const string INCLUDE_FOR_AUTODOWNLOAD = "includeForAutoDownload";
        /// <summary>
        /// Blanket ping to all devices
        /// </summary>
        public const string PING = "ping";
        /// <summary>
        /// A PONG is requested by a ping, the meter has received a ping and is responding
        /// </summary>
        public const string PONG = "pong";
        /// <summary>
        /// Command string "queryudp".
        /// </summary>
        public const string QUERY_UDP = "queryudp";
        /// <summary>
        /// Ping a specific device as specified by a passed hostname to an Endpoint.
        /// </summary>
        public const string PING_DEVICE = "pingDevice";
        /// <summary>
        /// Moves a database item.
        /// </summary>
        public const string MOVE_ITEM = "move";
        /// <summary>
        /// Hides a database item.
        /// </summary>
        public const string HIDE_ITEM = "hide";
        /// <summary>
        /// Unhides a database item
        /// </summary>
        public const string UNHIDE_ITEM = "unhide";
        /// <summary>
        /// Forget a database item
        /// </summary>
        public const string FORGET_ITEM = "forgetItem";
        /// <summary>
        /// Add a nickname to a database item.
        /// </summary>
        public const string NICKNAME_ITEM = "nicknameItem";
        /// <summary>
        /// Settings were pushed remotely.
        /// </summary>
        public const string SettingsPushed = "SettingsPushed";

        /// <summary>
        /// These values are sent as plain strings, so both ends of the connection must use
        /// identical spellings.
        /// </summary>
        public const string RESTARTING = "restarting";
        public const string CHANGE_TCP_SETTINGS = "changeTcpSettings";
        public const string EXPORT_FILE = "exportFile";
    }
}
