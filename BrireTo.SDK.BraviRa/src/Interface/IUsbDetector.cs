using System;

namespace BrireTo.SDK.BraviRa.Interface
{
    /// <summary>
    /// Special case of IDeviceDetector that supports a function for forcing a re-enumeration of the USB devices.
    /// </summary>
    public interface IUsbDetector : IDeviceDetector, IDisposable
    {
        /// <summary>
        /// The block parameter selects whether the caller waits for enumeration to finish.
        /// </summary>
        void EnumerateCurrentDevices(bool block = false);
    }
}
