/*
 * Creates daemon connections. When the options ask for port 0, it takes a port from the port
 * provider, and it registers each started daemon process with the job manager. Creation failures
 * are swallowed: the port is returned, any partly built connection is disposed, and null is
 * returned, so callers must check the result. The synchronous and async paths follow the same
 * steps. The async path also awaits the connection's initialization before registering the
 * process.
 */
using BrireTo.SDK.LorvaDex.Interface;
using BrireTo.SDK.LorvaDex.Utilities;
using BrireTo.SDK.BraviRa.Interface;
using BrireTo.SDK.BraviRa.Models;
using System;
using System.Threading.Tasks;

namespace BrireTo.SDK.BraviRa.Services
{
    public class DaemonFactory : IDaemonFactory
    {
        #region Members
        private IJobManager _jobManager;
        private IPortProvider _portProvider;
        #endregion

        #region Constructor
        public DaemonFactory(IPortProvider portProvider, IJobManager jobManager)
        {
            _portProvider = portProvider;
            _jobManager = jobManager;
        }
        #endregion

        #region Methods
        public IDaemonConnection Create(ConnectionParams options, bool isDebug = false, bool showHLD = false)
        {
            IDaemonConnection daemon = null;
            try
            {
                // Port 0 means "allocate one". The argument string is patched only if it contains
                // the exact "-p 0 -d" sequence; otherwise options.port changes while daemonArgs
                // keeps its old text.
                if (options.port == 0)
                {
                    options.port = _portProvider.GetNextAvailablePort();
                    options.daemonArgs = options.daemonArgs.Replace("-p 0 -d", $"-p {options.port} -d");
                }
                daemon = new DaemonConnection(options, isDebug, showHLD);
                _jobManager.AddProcess(daemon.Daemon.Handle);
            }
            catch
            {
                // This runs on any failure, so a port the caller supplied is handed back to the
                // provider too, not just one allocated here.
                _portProvider.ReturnPort(options.port);
                (daemon as IDisposable)?.Dispose();
                daemon = null;
            }

            return daemon;
        }

        public async Task<IDaemonConnection> CreateAsync(ConnectionParams options, bool isDebug = false, bool showHLD = false)
        {
            IDaemonConnection daemon = null;
            try
            {
                if (options.port == 0)
                {
                    options.port = _portProvider.GetNextAvailablePort();
                    options.daemonArgs = options.daemonArgs.Replace("-p 0 -d", $"-p {options.port} -d");
                }
                daemon = await DaemonConnection.FactoryCreateAsync(options, isDebug, showHLD);
                // Registration with the job manager waits until initialization completes, and a
                // failed initialization falls into the catch below.
                await ((IAsyncInitialization)daemon).Initialization;
                _jobManager.AddProcess(daemon.Daemon.Handle);
            }
            catch
            {
                _portProvider.ReturnPort(options.port);
                (daemon as IDisposable)?.Dispose();
                daemon = null;
            }

            return daemon;
        }

        public void ReturnPort(ushort port)
        {
            // Lets callers give a port back to the provider themselves when they no longer need
            // it.
            _portProvider.ReturnPort(port);
        }
        #endregion
    }
}
