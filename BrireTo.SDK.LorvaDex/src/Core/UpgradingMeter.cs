using BrireTo.SDK.LorvaDex.Legacy;

namespace BrireTo.SDK.LorvaDex.Core
{
    /// <summary>
    /// A record of one meter's upgrade. The previous and new versions are kept side by side so
    /// results can be compared once the upgrade ends.
    /// </summary>
    public class UpgradingMeter
    {
        public string SerialNumber { get; set; }
        public MeterType Model { get; set; }
        /// <summary>
        /// Port only matters when Host holds an IP address rather than a COM port.
        /// </summary>
        public string Host { get; set; }                    // ip address or com-port
        public int Port { get; set; }                       // TCP port, relevant if the Host is an ip address
        public int ProjectId { get; set; }                  // Needed for us to track status
        public UpgradeType TypeOfUpgrade { get; set; }      // Constant for which kind of upgrade this needs
        public string PrevFirmwareVersion { get; set; }     // We need this before and after values for reporting and generating the user warnings
        public string PrevBleVersion { get; set; }          // Ditto
        public uint PrevOptionsVersion { get; set; }        // Ditto
        public string NewFirmwareVersion { get; set; }      // Will be a domain specific string indiciating proper upgrade requirements (we need this at the end of the process)
        public string NewBleVersion { get; set; }           // Ditto
    }
}
