using System;
using System.Threading.Tasks;
using BrireTo.SDK.LorvaDex.Utilities;
using BrireTo.SDK.LorvaDex.Legacy;
using BrireTo.SDK.LorvaDex.Core;
using BrireTo.SDK.LorvaDex.Interface;
using BrireTo.SDK.BraviRa.Utilities;

namespace BrireTo.SDK.BraviRa.Interface
{
    /// <summary>
    /// Interface for monitoring devices for appearance/disappearance, retrieving meter
    /// information, and installing upgrades/logging crash data.  The methods contained within
    /// mirror upper level exposure to consumers within <see cref="LDConnectionManager"/>
    /// </summary>
    public interface IMonitor : IDisposable
    {
        /// <summary>
        /// An event fired when a supported device has been found
        /// </summary>
        event EventHandler<ConnectionEventArgs> DeviceFound;

        /// <summary>
        /// An asynchronous event fired when a device has been lost
        /// </summary>
        event AsyncEventHandler<ConnectionEventArgs> DeviceLost;

        /// <summary>
        /// Gets the type of connection the monitor manages
        /// </summary>
        ConnectionType ConnectionType { get; }

        /// <summary>
        /// Gets the logging setting of the monitor
        /// </summary>
        LogType Logging { get; }

        /// <summary>
        /// Stats monitoring for appearance/disappearance asynchronously
        /// </summary>
        void StartMonitoring();

        /// <summary>
        /// Stops monitoring for appearance/disappearance asynchronously
        /// </summary>
        /// <returns></returns>
        Task StopMonitoring();

        /// <summary>
        /// To remove dead devices and add new devices reenumerates the connections
        /// </summary>
        void Refresh();

        /// <summary>
        /// Schedule an async event *after* the nodes are refreshed and the connection is actively monitoring.
        /// Events are chained and any pending refreshes will be forced to finish.
        /// Do not include Refresh() within any ScheduleTrigger task.
        /// </summary>
        /// <param name="handler">The async task to await</param>
        /// <returns></returns>
        Task ScheduleTrigger(Func<ILDConnection, Task> handler);
    }
}
