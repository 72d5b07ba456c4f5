using System;
using BrireTo.SDK.LorvaDex.Core;
using BrireTo.SDK.LorvaDex.Legacy;

namespace BrireTo.SDK.LorvaDex.Utilities
{
    /// <summary>
    /// A meter found or lost by a detector: the known-meter entry it matched, or the BLE node's
    /// key, type and serial number.
    /// </summary>
    public class DeviceDetectionEventArgs : EventArgs
    {
        public KnownMeterEntry Entry { get; set; }
        public bool AuthRequired { get; set; }
        public MeterType MeterType { get; set; }
        public string ConnectionType { get; set; }
        public string Id { get; set; }
        public string SerialNumber { get; set; }
    }

    /// <summary>
    /// Bytes received from BLE device Id; IsConnected is false for replies made from its
    /// advertisement.
    /// </summary>
    public class BleDataIdEventArgs : EventArgs
    {
        public string Id { get; set; }
        public byte[] Data { get; set; }
        public bool IsConnected { get; set; }
        public bool IsAdvertisingData { get; set; }
    }

    public class BleAdvDataEventArgs : EventArgs
    {
        public string Id { get; set; }
        public LDBleAdvData AdvData { get; set; }
    }
}
