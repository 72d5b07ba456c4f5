/*
 * Bridges the app and a separate connection-server process over a JSON message channel. Initialize
 * must run after construction: it stores the channel and process service, launches the server, and
 * subscribes to incoming messages, channel disconnects and aggregator changes. Incoming messages
 * are dispatched by key. Connection lists are rebuilt into Connection objects and passed to the
 * ConnectionAggregator, whose changes are relayed through ConnectionChange, while other keys raise
 * events or go out through the MVVM Light messenger. Each command method builds a JObject with a
 * "cmd" key and sends it on the same channel, so all of them need Initialize to have run first.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.Serialization.Json;
using System.Threading.Tasks;
using GalaSoft.MvvmLight.Ioc;
using GalaSoft.MvvmLight.Messaging;
using Newtonsoft.Json.Linq;
using Newtonsoft.Json;
using BrireTo.SDK.LorvaDex.Core;
using BrireTo.SDK.BraviRa.Base;
using BrireTo.SDK.BraviRa.Interface;
using BrireTo.SDK.LorvaDex.Interface;
using BrireTo.SDK.LorvaDex.Legacy;
using BrireTo.SDK.LorvaDex.Utilities;
using System.IO;
using BrireTo.SDK.BraviRa.Models;
using System.Diagnostics;

namespace BrireTo.SDK.BraviRa.Services
{
    public class ConnectionService : IConnectionService, IDisposable
    {
        #region Members

        /// <summary>
        /// Holds the set of known connections. GetActiveConnections hands it out directly, and
        /// ConnectionChange relays its change events.
        /// </summary>
        private ConnectionAggregator _aggregator;
        /// <summary>
        /// Backing delegate for the custom ConnectionChange event; _aggregator_ConnectionChange
        /// invokes it.
        /// </summary>
        private EventHandler<ConnectionAggregationEventArgs> _connectionChange;
        /// <summary>
        /// Null until Initialize and again after Dispose. Every command and the Listening property
        /// go through it.
        /// </summary>
        private ILDMessageChannel<JObject> _connectionServer;
        private ILDProcessService _procService;
        /// <summary>
        /// The level last pushed to the channel; it is also passed to every LogFileStd.WriteLog
        /// call here.
        /// </summary>
        private LogType _logging;
        private bool _isDisposed = false;

        #endregion

        #region Properties and Events

        public event EventHandler<ConnectionAggregationEventArgs> ConnectionChange
        {
            add
            {
                _connectionChange += value;
                // A new subscriber has the aggregator's current connections replayed to it alone,
                // so connections found before it subscribed are not missed.
                _aggregator.RefreshAllConnections(value);
            }
            remove
            {
                _connectionChange -= value;
            }
        }

        public event EventHandler<KnownMeterEntry> Resolved;

        public event EventHandler<KnownMeterEntry> Discovered;

        public event EventHandler<bool> UpdateAutoDownloadState;

        public event EventHandler<JObject> ExportRequsted;

        public event EventHandler Disconnected;

        public event EventHandler<DuplicateResolutionEventArgs> DuplicateFound;

        public bool Pause { get; set; }


        /// <summary>
        /// Sets the logging type of the server channel
        /// </summary>
        public LogType Logging
        {
            get { return _logging; }
            set
            {
                // The setter only acts when a channel exists and the value differs. Before
                // Initialize an assignment is ignored and the getter keeps returning the old
                // value.
                if (_logging != value && _connectionServer != null)
                {
                    _connectionServer.Logging = value;
                    _logging = value;
                }
            }
        }

        /// <summary>
        /// Tell the server process to enable (or disable) network traffic
        /// </summary>
        public bool Listening
        {
            // Both accessors dereference the channel, so using them before Initialize or after
            // Dispose throws a NullReferenceException.
            get { return _connectionServer.Listening; }
            set
            {
                _connectionServer.Listening = value;
            }
        }
        #endregion

        #region Constructor
        public ConnectionService(ILogProvider logProvider)
        {
            // Only the aggregator exists after construction; the channel and process service are
            // supplied later through Initialize.
            _aggregator = new ConnectionAggregator(logProvider);
        }

        /// <summary>
        /// Component init
        /// </summary>
        /// <param name="serverConnection">Server pipe connection</param>
        public void Initialize(ILDMessageChannel<JObject> serverConnection, ILDProcessService procService, bool isRestart = false)
        {
            _connectionServer = serverConnection ?? throw new ArgumentNullException("serverConnection");
            _procService = procService ?? throw new ArgumentNullException("procService");
            // This must come after _connectionServer is assigned, because the Logging setter does
            // nothing while the channel is null.
            Logging = LogType.File;

            LogFileStd.WriteLog($"ConnectionService: Initialize(): Launching MelmeRenerver process", 
                Logging, LogLevel.Info, LogOutputType.File);
            _procService.LaunchConnectionServer();

            // Each Initialize call attaches these handlers again. ConnectionServer_Disconnected
            // detaches all three, and Dispose detaches the two channel handlers.
            _connectionServer.Received += ConnectionServer_Received;
            _connectionServer.Disconnected += ConnectionServer_Disconnected;
            _aggregator.ConnectionChange += _aggregator_ConnectionChange;

            // On a restart the channel is told to listen at once. Otherwise Listening is left for
            // the caller to set.
            if (isRestart)
            {
                serverConnection.Listening = true;
            }
        }

        /// <summary>
        /// Re-raises aggregator changes with this service, not the aggregator, as the sender.
        /// </summary>
        private void _aggregator_ConnectionChange(object sender, ConnectionAggregationEventArgs e)
        {
            LogFileStd.WriteLog($"ConnectionService: _aggregator_ConnectionChange(): Event received", 
                Logging, LogLevel.Info, LogOutputType.File);
            _connectionChange?.Invoke(this, e);
        }

        private void ConnectionServer_Disconnected(object sender, EventArgs e)
        {
            LogFileStd.WriteLog($"ConnectionService: ConnectionServer_Disconnected(): Event received", 
                Logging, LogLevel.Info, LogOutputType.File);
            // Removes everything Initialize attached, so a later Initialize call does not add
            // duplicate handlers.
            _connectionServer.Received -= ConnectionServer_Received;
            _connectionServer.Disconnected -= ConnectionServer_Disconnected;
            _aggregator.RemoveAllExcept(null);
            // The aggregator handler is detached only after RemoveAllExcept, so subscribers still
            // receive any change events that call raises.
            _aggregator.ConnectionChange -= _aggregator_ConnectionChange;
            
            // Raised last, after all handlers are removed.
            Disconnected?.Invoke(this, new EventArgs());
        }

        /// <summary>
        /// The reply is the fixed "success" object whatever keys the message holds. An exception
        /// from a cast or a handler is thrown synchronously from this method instead of producing a
        /// reply.
        /// </summary>
        private Task<JObject> ConnectionServer_Received(object sender, JObject e)
        {
            LogFileStd.WriteLog($"ConnectionService: ConnectionServer_Received(): Event received", 
                Logging, LogLevel.Info, LogOutputType.File);
            JObject result = new JObject()
            {
                { "result", "success" }
            };

            // One message may carry several keys. Each key is handled in the order it appears in
            // the JObject, and the default branch skips unknown keys.
            foreach (var item in e)
            {
                string key = item.Key;
                switch (key)
                {
                    case "added":
                        // The cast throws if the value is not an array. The same holds for
                        // "removed" and "full".
                        ProcessAddedMeters((JArray)item.Value);
                        break;
                    case "resolved":
                        KnownMeterEntry entry = ((JObject)item.Value).ToObject<KnownMeterEntry>();
                        Resolved?.Invoke(this, entry);
                        break;
                    case "duplicate_found":
                        DuplicateResolutionEventArgs args = ((JObject)item.Value).ToObject<DuplicateResolutionEventArgs>();
                        DuplicateFound?.Invoke(this, args);
                        break;
                    case "removed":
                        ProcessRemovedMeters((JArray)item.Value);
                        break;
                    case "full":
                        ProcessFullMeterUpdate((JArray)item.Value);
                        break;
                    case "discovered":
                        KnownMeterEntry entry2 = ((JObject)item.Value).ToObject<KnownMeterEntry>();
                        Discovered?.Invoke(this, entry2);
                        break;
                    case "error":
                        // Unlike the other cases, this reads "error" and "msg" from the whole
                        // message rather than from item.Value.
                        Messenger.Default.Send(new MessagePayload(
                            (string)e["error"],
                            (string)e["msg"]
                        ));
                        break;
                    case "dfu":
                        // The helper is fetched from SimpleIoc on every "dfu" key, so it must be
                        // registered there.
                        SimpleIoc.Default.GetInstance<ISpartanConnectedDeviceHelper>().FoundDfuModeDevice();
                        break;
                    case "progress":
                        // The payload is the whole message, not just this key's value.
                        Messenger.Default.Send(new MessagePayload("FileDownloadProgress", e));
                        break;
                    case "meterInBootLoader":
                        Messenger.Default.Send(new MessagePayload("FoundMeterInBootLoader", item.Value));
                        break;
                    case "pauseAutodownload":
                    case "resumeAutodownload":
                        // Both keys share one event: the argument is true for "resumeAutodownload"
                        // and false for "pauseAutodownload".
                        UpdateAutoDownloadState?.Invoke(this, item.Key == "resumeAutodownload");
                        break;
                    case "exportFile":
                        ExportRequsted?.Invoke(this, (JObject)item.Value);
                        break;
                    default:
                        break;
                }
            }

            return Task.FromResult(result);
        }

        /// <summary>
        /// Each entry is deserialized into a temporary Connection and rebuilt from its connection
        /// parameters, with IsConnected and ConnectJsonObject copied over. The temporary object is
        /// disposed at the end of the using block, and only the rebuilt copy reaches the
        /// aggregator.
        /// </summary>
        private void ProcessAddedMeters(JArray items)
        {
            LogFileStd.WriteLog($"ConnectionService: ProcessAddedMeters(): Message received", 
                Logging, LogLevel.Info, LogOutputType.File);
            foreach (var item in items)
            {
                using (ILDConnection onlineConn = ((JObject)item).ToObject<BraviRa.Models.Connection>())
                {
                    ILDConnection conn = new BrireTo.SDK.BraviRa.Models.Connection(onlineConn.GetConnParamsFromProperties())
                    {
                        IsConnected = onlineConn.IsConnected,
                        ConnectJsonObject = onlineConn.ConnectJsonObject
                    };
                    // Blocks until the rebuilt connection finishes initializing before the
                    // aggregator sees it.
                    conn.WaitForInit();
                    _aggregator.FoundConnection(conn);
                }
            }
        }

        private void ProcessRemovedMeters(JArray items)
        {
            LogFileStd.WriteLog($"ConnectionService: ProcessRemovedMeters(): Message received", 
                Logging, LogLevel.Info, LogOutputType.File);
            foreach (var item in items)
            {
                using (ILDConnection onlineConn = ((JObject)item).ToObject<BraviRa.Models.Connection>())
                {
                    ILDConnection conn = new BrireTo.SDK.BraviRa.Models.Connection(onlineConn.GetConnParamsFromProperties())
                    {
                        IsConnected = onlineConn.IsConnected,
                        ConnectJsonObject = onlineConn.ConnectJsonObject,
                    };
                    conn.WaitForInit();
                    // Only this removal path calls RefreshAllKeys before the connection is handed
                    // to the aggregator.
                    conn.RefreshAllKeys();
                    _aggregator.LostConnection(conn);
                }
            }
        }

        private void ProcessFullMeterUpdate(JArray items)
        {
            LogFileStd.WriteLog($"ConnectionService: ProcessFullMeterUpdate(): Message received", 
                Logging, LogLevel.Info, LogOutputType.File);
            // The full update is treated as a snapshot. Every listed connection is reported as
            // found and its ConnKey collected, and RemoveAllExcept then receives the collected
            // keys. For example, a message listing B and D calls FoundConnection for B and D and
            // passes {B, D}. Duplicate keys collapse in the HashSet.
            HashSet<string> currConnKeys = new HashSet<string>();
            foreach (var item in items)
            {
                using (ILDConnection onlineConn = ((JObject)item).ToObject<BraviRa.Models.Connection>())
                {
                    ILDConnection conn = new BrireTo.SDK.BraviRa.Models.Connection(onlineConn.GetConnParamsFromProperties())
                    {
                        IsConnected = onlineConn.IsConnected,
                        ConnectJsonObject = onlineConn.ConnectJsonObject
                    };
                    conn.WaitForInit();
                    currConnKeys.Add(conn.ConnKey);
                    _aggregator.FoundConnection(conn);
                }
            }

            _aggregator.RemoveAllExcept(currConnKeys);
        }
        #endregion

        #region Commands

        /// <summary>
        /// Include meter for monitoring by the connection server
        /// </summary>
        /// <param name="id">Id of meter to include</param>
        public Task Include(int id)
        {
            // Wraps the single id so both overloads send the same "include" shape, with the ids
            // always in an array.
            return Include(new int[] { id });
        }

        /// <summary>
        /// Include meter for monitoring by the connection server
        /// </summary>
        /// <param name="ids">Ids of meters to include</param>
        public async Task Include(IEnumerable<int> ids)
        {
            // An empty sequence is sent as an empty "ids" array, not skipped.
            JObject cmd = new JObject()
            {
                { "cmd", "include" },
                { "ids", JArray.FromObject(ids) }
            };
            await _connectionServer.Send(cmd);
        }

        /// <summary>
        /// Exclude meter from monitoring by the connection server
        /// </summary>
        /// <param name="id"></param>
        public Task Exclude(int id)
        {
            return Exclude(new int[] { id });
        }

        /// <summary>
        /// Exclude meter from monitoring by the connection server
        /// </summary>
        /// <param name="ids"></param>
        public Task Exclude(IEnumerable<int> ids)
        {
            JObject cmd = new JObject()
            {
                { "cmd", "exclude" },
                { "ids", JArray.FromObject(ids) }
            };
            return _connectionServer.Send(cmd);
        }

        /// <summary>
        /// Asks the connection server to check for new files
        /// </summary>
        public async Task RefreshFileList(string key)
        {
            var cmd = new JObject()
            {
                { "cmd", "newFiles" },
                { "key", key}
            };

            await _connectionServer.Send(cmd);
        }

        /// <summary>
        /// Adds a TCP address to the list of monitored hosts
        /// </summary>
        /// <param name="host"></param>
        /// <param name="port"></param>
        /// <returns>Id assigned by the connection server, 0 for the local host</returns>
        public async Task<int> AddToMonitoring(string host, ushort port, bool? secure, int parentId, bool fixedSite, string nickname="")
        {
            // Returns 0 without contacting the server when the host, lowercased, equals the
            // localhost name, or when it equals the IPv4 localhost address. Any other spelling,
            // such as an IPv6 loopback, is sent to the server. A null host throws from ToLower.
            int id = 0;
            if (host.ToLower() != LDConstants.LocalhostName && 
                host != LDConstants.IPv4Localhost)
            {
                JObject newHostCmd = new JObject()
                {
                    { "cmd", "addHost" },
                    { "host", host },
                    { "port", port },
                    { "secure", secure },
                    { "parent", parentId },
                    { "fixed", fixedSite },
                    { "nickname", nickname }
                };
                // The reply must contain a "newId" value convertible to int; the cast throws when
                // it is missing.
                id = (int)(await _connectionServer.Send(newHostCmd))["newId"];
            }
            return id;
        }

        /// <summary>
        /// Sends a shutdown command to the connection server
        /// </summary>
        /// <returns><see cref="Task"/></returns>
        public Task ShutdownServer()
        {
            return SendCommand("shutdown");
        }

        /// <summary>
        /// Sends a refreshMeters command to the connection server
        /// </summary>
        /// <returns><see cref="Task"/></returns>
        public Task RefreshConnections()
        {
            return SendCommand("refreshMeters");
        }

        /// <summary>
        /// Has the connection server enumerate the USB meters again (its monitors' Refresh)
        /// </summary>
        public Task ResetUsbDetection()
        {
            // This sends the same "refreshMeters" command as RefreshConnections.
            return SendCommand("refreshMeters");
        }

        /// <summary>
        /// Sends a queryudp command to the connection server
        /// </summary>
        /// <returns><see cref="Task"/></returns>
        public Task QueryUdp()
        {
            return SendCommand("queryudp");
        }

        /// <summary>
        /// Sends a resend command to the connection server
        /// </summary>
        /// <returns><see cref="Task"/></returns>
        public Task ResendConnections()
        {
            return SendCommand("resend");
        }

        /// <summary>
        /// Shared by the commands that carry no argument beyond their name.
        /// </summary>
        private Task SendCommand(string cmd)
        {
            JObject cmdObj = new JObject()
            {
                { "cmd", cmd }
            };

            return _connectionServer.Send(cmdObj);
        }

        public IEnumerable<ILDConnection> GetActiveConnections()
        {
            // Callers enumerate the aggregator itself rather than a snapshot taken here.
            return _aggregator;
        }

        public Task MoveItem(int id, int projectId, int targetId)
        {
            JObject moveCommand = new JObject()
            {
                { "cmd", "move" },
                { "id", id },
                { "proj", projectId },
                { "target", targetId },
            };

            return _connectionServer.Send(moveCommand);
        }

        public Task Forget(int id)
        {
            JObject cmd = new JObject()
            {
                { "cmd", "forgetItem" },
                { "id", id }
            };

            // The connection is dropped from the local aggregator before the server is told. The
            // lookup covers all connection types.
            ILDConnection conn = _aggregator.GetConnection(id, ConnectionType.All);
            _aggregator.LostConnection(conn);

            return _connectionServer.Send(cmd);
        }

        public Task Hide(int id)
        {
            JObject cmd = new JObject()
            {
                { "cmd", "hide" },
                { "id", id }
            };

            return _connectionServer.Send(cmd);
        }

        public Task Unhide(int id)
        {
            JObject cmd = new JObject()
            {
                { "cmd", "unhide" },
                { "id", id }
            };

            return _connectionServer.Send(cmd);
        }

        public Task SetNickname(int id, string nickname)
        {
            JObject cmd = new JObject()
            {
                { "cmd", "nicknameItem" },
                { "id", id },
                { "nickname", nickname }
            };

            return _connectionServer.Send(cmd);
        }

        public Task ChangeTcpSettings(int id, string host, ushort port, bool? secure, bool fixedSite)
        {
            JObject cmd = new JObject()
            {
                { "cmd", "changeTcpSettings" },
                { "id", id },
                { "host", host },
                { "port", port },
                { "secure", secure },
                { "fixed", fixedSite }
            };

            return _connectionServer.Send(cmd);
        }

        public Task G4Restarting()
        {
            // Tells the server the id of the current process.
            int currentPID = Process.GetCurrentProcess().Id;
            JObject restartCmd = new JObject()
            {
                { "cmd", "restarting" },
                { "pid", currentPID }
            };

            return _connectionServer.Send(restartCmd);
        }

        public Task<JObject> IncludeForAutoDownload()
        {
            // Unlike most commands here, this one gives the server's reply object back to the
            // caller.
            JObject includeCmd = new JObject()
            {
                { "cmd", "includeForAutoDownload" }
            };

            return _connectionServer.Send(includeCmd);
        }

        public Task<JObject> ExcludeForAutoDownload()
        {
            JObject excludeCmd = new JObject()
            {
                { "cmd", "excludeForAutoDownload" }
            };

            return _connectionServer.Send(excludeCmd);
        }

        public Task SetAutoDownload(int id, DownloadEvent autoDownload, bool autoDelete)
        {
            JObject autoDownloadCommand = new JObject()
            {
                { "cmd", "setAutoDownload" },
                { "id", id },
                { "autoDownload", (int)autoDownload },
                { "autoDelete", autoDelete },
            };

            return _connectionServer.Send(autoDownloadCommand);
        }

        public void SerializeKnownMeters()
        {

        }

        public async Task<bool> VerifyUserString(int id)
        {
            var knownPushCmd = new JObject()
            {
                { "cmd", "SettingsPushed" },
                { "id", id }
            };
            JObject result = await _connectionServer.Send(knownPushCmd);
            // A missing or null "res" yields false.
            return ((bool?)result["res"]).GetValueOrDefault();
        }

        /// <summary>
        /// Only the channel is released: it is unsubscribed, disposed and set to null. A second
        /// call does nothing because of _isDisposed.
        /// </summary>
        protected virtual void Dispose(bool disposing)
        {
            if (!_isDisposed)
            {
                if (disposing && _connectionServer != null)
                {
                    _connectionServer.Received -= ConnectionServer_Received;
                    _connectionServer.Disconnected -= ConnectionServer_Disconnected;
                    ((IDisposable)_connectionServer).Dispose();
                    _connectionServer = null;
                }

                _isDisposed = true;
            }
        }

        public void Dispose()
        {
            Dispose(disposing: true);
        }
        #endregion
    }
}
