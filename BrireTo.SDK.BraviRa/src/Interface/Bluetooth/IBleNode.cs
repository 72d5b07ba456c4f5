using BrireTo.SDK.LorvaDex.Utilities;
using System;
using System.Threading.Tasks;

namespace BrireTo.SDK.BraviRa.Interface.Bluetooth
{
    /// <summary>
    /// Defines the base requirements of a BLE Node.
    /// </summary>
    public interface IBleNode
    {
        /// <summary>
        /// Commits to a BLE connection. This can happen indirectly through the purposeful
        /// bleing of data.
        /// </summary>
        /// <returns></returns>
        Task Connect();
        
        /// <summary>
        /// Allows the Connection layer to safely disconnect the ble connection without holding onto resources.
        /// </summary>
        void Disconnect();

        /// <summary>
        /// Triggers when data is received from the device
        /// </summary>
        event EventHandler<BleDataIdEventArgs> Receive;

        /// <summary>
        /// Object state; True if connected.
        /// </summary>
        bool Connected { get; }

        /// <summary>
        /// The ID of the device. If the device is bluetooth, this is the BLE address; If not, this is the serial number of the meter.
        /// </summary>
        string Id { get; }

        /// <summary>
        /// Public way for the upper level layer to send bytes down.
        /// </summary>
        /// <param name="data"></param>
        Task Send(byte[] data);

        /// <summary>
        /// The raw advertising data for the device
        /// </summary>
        LDBleAdvData CurrentAdvertsingData { get; set; }
    }
}
