using BrireTo.SDK.LorvaDex.Interface;
using ReactiveUI;
using System;
using System.Diagnostics;
using System.Threading.Tasks;

namespace BrireTo.SDK.BraviRa.Interface
{
    /// <summary>
    /// Object that represents a connection with a daemon json api
    /// </summary>
    public interface IDaemonConnection : ILDConnection, IDisposable, IAsyncInitialization, IActivatableViewModel
    {
        /// <summary>
        /// Gets the <see cref="Process" /> instance this instance is managing.
        /// </summary>
        Process Daemon { get; }
        /// <summary>
        /// Gets or sets the folder where resources are unzipped
        /// </summary>
        string ResourcePath { get; set; }
        /// <summary>
        /// Gets or sets the connection string.  For USB conenctions, this is the serial number, for network conn's, it will be the IP and port
        /// </summary>
        string ConnectionString { get; set; }
        /// <summary>
        /// Get or sets the USB device id for USB connections.
        /// </summary>
        int UsbDeviceId { get; set; }
        /// <summary>
        /// Kills the associated instance of HLD
        /// </summary>
        void Kill();
        /// <summary>
        /// Kills the instance of HLD and restarts it.  If the connection is an IP connection, it will
        /// reconnect as well (stability features not yet implemented)
        /// </summary>
        void Restart();
        /// <summary>
        /// Tells the HLD instance to disconnect from the meter
        /// </summary>
        /// <returns>Awaitable Task</returns>
        Task Close(bool waitForClose = false, bool force = false);
        /// <summary>
        /// This event fires when the daemon has died and will not be restarted
        /// </summary>
        event EventHandler DiedCompletely;
    }
}
