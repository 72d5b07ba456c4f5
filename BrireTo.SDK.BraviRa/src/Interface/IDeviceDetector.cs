using System;
using BrireTo.SDK.LorvaDex.Legacy;
using BrireTo.SDK.LorvaDex.Utilities;

namespace BrireTo.SDK.BraviRa.Interface
{
    /// <summary>
    /// Low-level interface for detecting USB device
    /// </summary>
    public interface IDeviceDetector : IDisposable
    {
        /// <summary>
        /// Gets whether or not the detector is running
        /// </summary>
        bool Active { get; }

        /// <summary>
        /// Gets the ConnectionType for this detector
        /// </summary>
        ConnectionType ConnectionType { get; }

        /// <summary>
        /// Fired when a device is attached to the computer
        /// </summary>
        event EventHandler<DeviceDetectionEventArgs> Attached;

        /// <summary>
        /// Fired when a device is detached from the computer
        /// </summary>
        event EventHandler<DeviceDetectionEventArgs> Detached;

        /// <summary>
        /// Scans for current devices
        /// </summary>
        void Initialize();

        /// <summary>
        /// Starts capture USB events
        /// </summary>
        void Start();

        /// <summary>
        /// Stops capturing USB events
        /// </summary>
        void Stop();

        /// <summary>
        /// Forces a fresh enumeration of the current devices
        /// </summary>
        void Refresh();
    }
}
