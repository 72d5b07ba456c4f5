/*
 * Accepts TCP connections on every local address at the given port and hands each one to
 * subscribers as a JsonTcpClient. The constructor starts a background loop that does nothing until
 * the caller starts the listener, then accepts clients until Stop makes the listener inactive.
 */
using BrireTo.SDK.LorvaDex.Core;
using BrireTo.SDK.LorvaDex.Utilities;
using BrireTo.SDK.BraviRa.Interface;
using Newtonsoft.Json.Linq;
using System;
using System.Net;
using System.Net.Sockets;
using System.Threading.Tasks;

namespace BrireTo.SDK.BraviRa.Utilities
{
    public class JsonTcpServer : TcpListener, IChannelServer<JObject>
    {
        /// <summary>
        /// Raised on the accept loop with a JsonTcpClient that is already reading from the accepted
        /// socket.
        /// </summary>
        public event EventHandler<ILDMessageChannel<JObject>> NewConnection;

        private ushort _port;

        public JsonTcpServer(ushort port) : base(IPAddress.Any, port)
        {
            _port = port;

            _ = Task.Run(() => ListenLoop());
        }

        private async Task ListenLoop()
        {
            LogFileStd.WriteLog(() => $"Started Communication Server Loop listening on {_port}, waiting for Server to become Active...", LogType.Console, LogLevel.Info, LogOutputType.Immediate);
          
            // Active becomes true once Start is called; it is checked every 100 ms.
            while (!Active)
            {
                await Task.Delay(100);
            }

            LogFileStd.WriteLog("Server is now active and accepting connections.", LogType.Console, LogLevel.Info, LogOutputType.Immediate);

            // Keep running until disposed
            while (Active)
            {
                try
                {
                    LogFileStd.WriteLog("Waiting to accept G4 connection", LogType.Console);

                    // Stopping the listener makes this accept fail. Active is then false, so the
                    // error is not logged and the loop ends.
                    var client = await AcceptTcpClientAsync();

                    LogFileStd.WriteLog(() => 
                        "Connection accepted, initializing client object " + client.Client.RemoteEndPoint.ToString() + "...", 
                        LogType.Console, LogLevel.Info, LogOutputType.Immediate);

                    NewConnection?.Invoke(this, new JsonTcpClient(client, LogType.Debug));
                }
                catch (Exception ex)
                {
                    if (Active)
                        LogFileStd.WriteLog(() => "Error accepting connection: " + ex.Message, LogType.Console, LogLevel.Info, LogOutputType.Immediate);
                }
            }
        }

        /// <summary>
        /// Clean up class resources.
        /// </summary>
        ///
        /// <param name="disposing">Whether the class is currently
        /// being disposed as well as being finalized</param>
        ///
        protected virtual void Dispose(bool disposing)
        {
            if (!_isDisposed)
            {
                // Stop closes the listening socket, which ends the accept loop.
                if (disposing)
                {
                    // dispose managed state (managed objects).
                    Stop();
                }

                _isDisposed = true;
            }
        }

        bool _isDisposed = false;

        /// <summary>
        /// Clean up class resources.
        /// </summary>
        public void Dispose()
        {
            Dispose(true);
        }
    }
}
