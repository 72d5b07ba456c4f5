using System;
using System.Threading.Tasks;
using BrireTo.SDK.LorvaDex.Utilities;

namespace BrireTo.SDK.BraviRa.Interface.Bluetooth
{
    /// <summary>
    /// Defines the basic requirements for a bluetooth adapter.
    /// </summary>
    public interface IBleAdapter : IDisposable
    {

        /// <summary>
        /// Send data to the device
        /// </summary>
        /// <param name="id">Id of the device</param>
        /// <param name="data">Raw unencoded data preceded by length byte.</param>
        void Send(string id, byte[] data);

        /// <summary>
        /// Starts the adapter advertising scanning
        /// </summary>
        Task StartScanning();

        /// <summary>
        /// Stops the adapter advertising scanning
        /// </summary>
        void StopScanning();

        /// <summary>
        /// Triggers when data is received
        /// </summary>
        event EventHandler<BleDataIdEventArgs> Receive;

        /// <summary>
        /// Triggers when advertising data is updated
        /// </summary>
        event EventHandler<BleAdvDataEventArgs> AdvertiseUpdate;

        /// <summary>
        /// This event is raised when the device is connected to the system
        /// </summary>
        event EventHandler<BleAdvDataEventArgs> DeviceFound;

        /// <summary>
        /// This event is raised when the device is lost
        /// </summary>
        event EventHandler<DeviceDetectionEventArgs> DeviceLost;

        /// <summary>
        /// Called after a batch of crash files has been transferred via the BLE adapter.
        /// The SDK clears the BLE advertising IDs after file transfers because the files have been moved
        /// from the meter file system to the database. Clearing the ID will re-add the device after it
        /// updates its advertising ID.
        /// </summary>
        /// <param name="key"></param>
        void Include(string key);
    }
}
