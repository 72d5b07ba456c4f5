/*
 * Keeps a list of known TCP endpoints under watch. It queries each endpoint's status on a timer
 * and turns the replies into found and lost device events. The device manager supplies the
 * endpoint list and raises change events that rebuild the list and ping the affected device at
 * once; a network address change triggers a delayed rescan. Each status reply goes to
 * ProcessScanReponse. That method tries a fixed-site match by host and port first, then a
 * non-fixed-site match by type and serial. It then either broadcasts a new connection or drops the
 * endpoint. StartMonitoring must run first, because pings and replies are ignored while the
 * running flag is false.
 */
#define VERBOSE
#define TRACE
#undef LOCAL

#region Using


using BrireTo.SDK.LorvaDex.Core;
using BrireTo.SDK.LorvaDex.Extension;
using BrireTo.SDK.LorvaDex.Interface;
using BrireTo.SDK.LorvaDex.Legacy;
using BrireTo.SDK.LorvaDex.Utilities;

using BrireTo.SDK.BraviRa.Interface;
using BrireTo.SDK.BraviRa.Models;
using BrireTo.SDK.BraviRa.Utilities;

using Newtonsoft.Json.Linq;

using System;
using System.Collections.Generic;
using System.Linq;
using System.Net.NetworkInformation;
using System.Threading.Tasks;

using static BrireTo.SDK.LorvaDex.Extension.MeterTypeExtensions;

#endregion Using

namespace BrireTo.SDK.BraviRa.Monitors
{
    /// <summary>
    /// Works with two maps, found connections by id and endpoint to id, that the found and lost
    /// paths keep in step with each other.
    /// </summary>
    public class TcpMonitor : IMonitor, IDisposable
    {
        #region Private and Protected Members

        /// <summary>
        /// Read once in the constructor; when true, every status reply is checked by
        /// DisconnectFromIntEtIfNeeded.
        /// </summary>
        private bool _slmServerCompatibility;
        /// <summary>
        /// Starts true so StopMonitoring returns at once when no scan loop was started; only the
        /// current loop sets it back to true when it exits.
        /// </summary>
        private bool _scanningStopped = true;
        private INetworkStatusInfo _networkInfo;
        /// <summary>
        /// Held around the fixed and non-fixed matching calls, so replies processed concurrently
        /// run that matching one at a time.
        /// </summary>
        private object _mutex = new object();
        /// <summary>
        /// Held in PingEndpoint while it checks the monitored list and starts the status query.
        /// </summary>
        private object _lock = new object();
        protected IDeviceInfoQueryService _deviceQuery;
        protected bool _running;
        /// <summary>
        /// Replaced as a whole by UpdateTcpList rather than edited in place; Scan iterates a copy
        /// of it.
        /// </summary>
        protected List<EndpointEntry> _monitoredEndPoints = new List<EndpointEntry>();
        /// <summary>
        /// Seconds between scans. The loop waits this long in half-second steps, and a value of
        /// zero or less means StartMonitoring never starts the loop.
        /// </summary>
        private int _scanPeriod;
        /// <summary>
        /// Set while a delayed rescan is pending, so a burst of address-change notifications
        /// schedules one rescan.
        /// </summary>
        private bool _changingNetwork;
        /// <summary>
        /// Incremented by each StartMonitoring; a loop exits once its own id no longer matches, so
        /// starting again retires the older loop.
        /// </summary>
        private int _curLoopId;
        public KnownMeterManager _deviceManager;
        /// <summary>
        /// Connections currently reported as found, keyed by the device manager's entry id.
        /// </summary>
        private Dictionary<int, ILDConnection> _foundDevices = new Dictionary<int, ILDConnection>();
        /// <summary>
        /// Endpoint of each broadcast connection mapped to its id; LostDevice removes the pair from
        /// both maps together.
        /// </summary>
        protected Dictionary<EndpointEntry, int> _deviceMap = new Dictionary<EndpointEntry, int>();
        /// <summary>
        /// Entries whose device user field should be checked on their next detection; filled by the
        /// first-detection handler and FoundFixedDevice, drained in FoundFixedDevice.
        /// </summary>
        private Dictionary<int, KnownMeterEntry> _needUserFieldChecked = new Dictionary<int, KnownMeterEntry>();

        private readonly ILogProvider _logProvider;
        private readonly ILogFile _log;
        private IPersistenceManager _options;
        private bool _disposedValue;

        #endregion Private and Protected Members

        #region Constructor/Initializer

        /// <summary>
        /// Subscribes to option and device manager events, then builds the initial endpoint list.
        /// Added, Changed and Unhidden entries get an immediate ping, while Hidden and Forgotten
        /// entries are removed from the found connections.
        /// </summary>
        public TcpMonitor(KnownMeterManager devMan, ILogProvider logProvider, INetworkStatusInfo networkInfo, IDeviceInfoQueryService deviceQuery)
        {
            _deviceManager = devMan;
            _logProvider = logProvider;
            _log = _logProvider.GetLog(Logging);
            _options = devMan.PersistenceManager;
            _options.OptionsChanged += _options_OptionsChanged;
            _deviceManager.Added += UpdateTcpListAndPing;
            _deviceManager.Changed += UpdateTcpListAndPing;
            _deviceManager.NicknameChanged += _deviceManager_NicknameChanged;
            _deviceManager.NeedUserFieldChecked += _deviceManager_FirstDetectionToday;
            _deviceManager.Hidden += UpdateTcpList;
            _deviceManager.Unhidden += UpdateTcpListAndPing;
            _deviceManager.Forgotten += UpdateTcpList;
            // With the monitored list still empty, nothing is reported lost here; this only fills
            // the list.
            UpdateTcpList();
            _slmServerCompatibility = _options.Get("Options", "SLM Server Compatibility", false);
            _networkInfo = networkInfo;
            _deviceQuery = deviceQuery;
            // Defaults to 15 seconds when the option is absent.
            _scanPeriod = _options.Get("Options", "ScanPeriod", 15);
            NetworkChange.NetworkAddressChanged += NetworkChange_NetworkAddressChanged;
        }

        /// <summary>
        /// Minutes after midnight used by the first-detection check; it stays 0 until the first
        /// OptionsChanged event, because the constructor does not read it.
        /// </summary>
        private int _triggerTimeTotalMinutes;
        /// <summary>
        /// Reloads only the trigger time, whatever kind of change was reported.
        /// </summary>
        private void _options_OptionsChanged(object sender, OptionChangeType e)
        {
            _triggerTimeTotalMinutes = _options.Get("Options", "SyncTimeTotalMinutes", 0);
        }

        #endregion Constructor/Initializer

        #region IMonitor

        public event EventHandler<ConnectionEventArgs> DeviceFound;
        public event AsyncEventHandler<ConnectionEventArgs> DeviceLost;
        public LogType Logging => LogType.TcpConnection;

        public ConnectionType ConnectionType => ConnectionType.Tcp;

        /// <summary>
        /// Runs the handler on every found connection concurrently, and completes when all of them
        /// have finished.
        /// </summary>
        public virtual async Task ScheduleTrigger(Func<ILDConnection, Task> handler)
        {
            await Task.WhenAll(_foundDevices.Values.Select(connection => ScheduleHandler(connection, handler)));
        }

        private async Task ScheduleHandler(ILDConnection connection, Func<ILDConnection, Task> handler)
        {
            // The user-field check is awaited first, so the handler sees the device after any
            // nickname push has completed.
            await VerifyUserField(connection.Id);
            await handler.Invoke(connection);
        }

        /// <summary>
        /// LastSeen is compared in seconds since LDConstants.Epoch against today's midnight plus
        /// the trigger minutes. With 480 minutes, an entry last seen yesterday evening is queued,
        /// while one seen at 09:00 today is not.
        /// </summary>
        private void _deviceManager_FirstDetectionToday(object sender, KnownMeterEntry e)
        {
            if (e.LastSeen < (DateTime.Now.Date.AddMinutes(_triggerTimeTotalMinutes) - LDConstants.Epoch).TotalSeconds)
            {
                _needUserFieldChecked[e.Id] = e;
            }
        }

        private void _deviceManager_NicknameChanged(object sender, KnownMeterEntry e)
        {
            // The result is not awaited; the push runs in the background.
            VerifyUserField(e).SafeFireAndForget();
        }

        /// <summary>
        /// Looks the entry up by id; an unknown id reaches the overload below with null, which
        /// returns false.
        /// </summary>
        public async Task<bool> VerifyUserField(int id)
        {
            var entry = _deviceManager.GetEntry(id);
            return await VerifyUserField(entry);
        }

        /// <summary>
        /// Writes the nickname into a device user string only when the entry is a fixed site of a
        /// full SLM or legacy LxT type, has a nickname, the push option is on and the device is
        /// currently found. It returns true only when setproperty succeeds.
        /// </summary>
        private async Task<bool> VerifyUserField(KnownMeterEntry entry)
        {
            int index = 0;
            string current = null;
            bool result = false;
            if (null != entry && entry.FixedSite)
            {
                if (entry.Type.IsFullSlm() || entry.Type.IsLegacyLxT())
                {
                    if (!string.IsNullOrEmpty(entry.Nickname) && _options.Get("Options", "PushNicknameToUserField", false) && _foundDevices.TryGetValue(entry.Id, out ILDConnection connection))
                    {
                        // Zero-based index, default 2; the log messages show it plus one, so the
                        // default appears as User String 3.
                        index = _options.Get("Options", "NicknameUserField", 2);
                        using (var getPropResponse = await connection.GetJsonAsync($"sdk?func=getproperty&tag=US00&type=string&index={index}"))
                        {
                            // The current value is compared with the nickname, so no write is made
                            // when they already match.
                            current = (string)getPropResponse.Json["value"];
                            if (getPropResponse.Success && current != entry.Nickname)
                            {
                                try
                                {
                                    // The nickname is sent as ASCII bytes in the request body.
                                    using (var setPropResponse = await connection.GetJsonAsync($"sdk?func=setproperty&tag=US00&type=string&index={index}", System.Text.Encoding.ASCII.GetBytes(entry.Nickname)))
                                    {
                                        if (setPropResponse.Success)
                                        {
                                            result = true;
                                            // After a successful write, a latch request commits
                                            // the settings; its response is disposed at once and
                                            // its outcome is not checked.
                                            using (await connection.GetJsonAsync("/sdk?func=LATCHSETTINGS&data=1&marksettingschanged=true"))
                                            {
                                            }
                                            _log.Write(LogLevel.Information, () => $"Changed User String {index + 1} from {current} to {entry.Nickname}");
                                        }
                                        else
                                        {
                                            _log.Write(LogLevel.Warning, () => $"Failed to change User String {index + 1} from {current} to {entry.Nickname}");
                                        }
                                    }
                                }
                                catch (Exception ex)
                                {
                                    // Failures during the write or latch are logged as warnings,
                                    // and the result stays false.
                                    _log.Error(ex, LogLevel.Warning);
                                }
                            }
                        }
                    }
                }
            }
            return result;
        }

        /// <summary>
        /// Rebuilds the list first so the entry's endpoint is present. A null ActiveSecure falls
        /// back to the UseSecureComm option. PingEndpoint ignores the endpoint unless it is in the
        /// rebuilt list and monitoring is running.
        /// </summary>
        private void UpdateTcpListAndPing(object sender, KnownMeterEntry e)
        {
            UpdateTcpList();
            var useSecure = _options.Get("Security", "UseSecureComm", false);
            EndpointEntry endpoint = new EndpointEntry(e.ActiveHost, e.ActivePort, e.ActiveSecure ?? useSecure);
            PingEndpoint(endpoint);
        }

        /// <summary>
        /// Endpoints that left the list were already reported lost by UpdateTcpList; removing the
        /// id also clears a hidden or forgotten entry whose endpoint is still listed.
        /// </summary>
        private void UpdateTcpList(object sender, KnownMeterEntry e)
        {
            UpdateTcpList();
            _foundDevices.Remove(e.Id);
        }

        /// <summary>
        /// Endpoints in the old list but not the new one are reported lost before the swap, using
        /// EndpointEntry equality in Except.
        /// </summary>
        protected virtual void UpdateTcpList()
        {
            var list = _deviceManager.GetMonitoredEndpoints();
            foreach (var endpoint in _monitoredEndPoints.Except(list))
            {
                LostDevice(endpoint);
            }
            _monitoredEndPoints = list;
        }

        /// <summary>
        /// Waits three seconds after the change before scanning; the guard clears only after that
        /// scan completes.
        /// </summary>
        private void NetworkChange_NetworkAddressChanged(object sender, EventArgs e)
        {
            if (!_changingNetwork)
            {
                _changingNetwork = true;
                Task.Run(async () =>
                {
                    await Task.Delay(TimeSpan.FromSeconds(3));
                    await Scan();
                    _changingNetwork = false;
                });
            }
        }

        /// <summary>
        /// Handles three cases. When a non-fixed entry matches by type and serial, a placeholder
        /// with Id -1 stands in for a missing unresolved entry, the duplicate is resolved and the
        /// static route update yields the id. Otherwise an existing unresolved entry is resolved.
        /// With neither, a new resolved entry is added.
        /// </summary>
        private void FoundDevice(EndpointEntry endpoint, MeterType type, string serialNumber, JObject status, KnownMeterEntry unresolved, bool sslCapable = false, Security security = Security.None)
        {
            try
            {
                var match = _deviceManager.GetNonFixedSite(type, serialNumber);
                var id = 0;
                if (null != match)
                {
                    if(null == unresolved)
                    {
                        unresolved = new KnownMeterEntry
                        {
                            ActiveHost = endpoint.Host,
                            ActivePort = endpoint.Port,
                            ActiveSecure = endpoint.Secure,
                            Id = -1
                        };
                    }
                    if (null != unresolved)
                    {
                        match.Type = type;
                        _deviceManager.ResolveDuplicate(match, unresolved);
                    }
                    id = _deviceManager.UpdateEntryStaticRoute(match, unresolved);
                }
                else if (null != unresolved)
                {
                    id = _deviceManager.Resolve(unresolved.Id, type, serialNumber);
                }
                else
                {
                    id = _deviceManager.AddResovled(type, serialNumber, endpoint.Host, endpoint.Port, endpoint.Secure);
                }
                // With no match, match?.Hidden is null, which is not true, so the device is
                // broadcast unless its id is already found.
                if (!_foundDevices.ContainsKey(id) && match?.Hidden != true)
                {
                    BroadcastDeviceFound(endpoint, type, serialNumber, status, sslCapable, security, match, id);
                }
                else
                {
                    LogFileStd.WriteLog($"Responding device has already been found {endpoint}.", Logging);
                }
            }
            catch (Exception ex)
            {
                var message = ex.Message;
                LogFileStd.WriteLog($"Unhandled exception thrown when finding a device {message}.", Logging);
            }
        }

        /// <summary>
        /// Builds connection parameters from the reply and raises DeviceFound. Callers only get
        /// here when the id is not already in the found connections.
        /// </summary>
        private void BroadcastDeviceFound(EndpointEntry endpoint, MeterType type, string serialNumber, JObject status, bool sslCapable, Security security, KnownMeterEntry match, int id)
        {
            try
            {
                var useSecure = _options.Get("Security", "UseSecureComm", false);
                // Read as (stored or default secure) OR (SSL capable AND on the default secure
                // port). For example, with no match, the option off, SSL capable and the default
                // secure port, optSsl is true.
                var optSsl = (match?.ActiveSecure ?? useSecure) || sslCapable && LDConstants.DefaultSecurePort == endpoint.Port;
                var p = new ConnectionParams
                {
                    connectionType = ConnectionType,
                    deviceType = type.GetDeviceTypeFromMeterType(),
                    meterType = type,
                    serialNumber = serialNumber,
                    firmwareVersion = (string)(status["Status"]["fw_ver"] ?? status["Status"]["fwVer"]),
                    host = endpoint.Host,
                    port = endpoint.Port,
                    useSecure = optSsl,
                    useDefaultPort = optSsl ? LDConstants.DefaultSecurePort == endpoint.Port : LDConstants.DefaultNonSecurePort == endpoint.Port,
                    isSslCapable = sslCapable,
                    isSslRequired = Security.None != security,
                    isAuthRequired = Security.Authenticated == security || Security.AuthenticatedWpa == security,
                    id = id
                };
                // If this endpoint already maps to a different id, the old device is reported lost
                // first, so the map Add below does not collide.
                if (_deviceMap.TryGetValue(endpoint, out int prevId))
                {
                    if (id != prevId)
                    {
                        LogFileStd.WriteLog($"An entry for {endpoint} claiming to be {id} already exists, replacing with the new entry for {id}.", Logging);
                        LostDevice(endpoint);
                    }
                }

                Connection connection = new Connection(p)
                {
                    IsConnected = true,
                    ConnectJsonObject = status
                };
                Console.WriteLine($"Detected {connection.ModelKey} at {endpoint}");
                // Handlers run before the id is added to the maps.
                DeviceFound?.Invoke(this, new ConnectionEventArgs(connection, ConnectionState.Found));

                // Dictionary.Add throws on a duplicate key; any such exception is caught and
                // logged below.
                _foundDevices.Add(id, connection);
                lock (_deviceMap) // To prevent thread collision with LostDevice.
                {
                    _deviceMap.Add(endpoint, id);
                }
            }
            catch (Exception ex)
            {
                var message = ex.Message;
                LogFileStd.WriteLog($"Unhandled exception thrown when finding a device after matching it {message}.", Logging);
            }
        }

        /// <summary>
        /// Does nothing unless the endpoint maps to an id that also has a connection. Both removals
        /// and the DeviceLost event happen while the map lock is held.
        /// </summary>
        protected void LostDevice(EndpointEntry endpoint)
        {
            lock (_deviceMap) // To prevent thread collision with FoundDevice.
            {
                if (_deviceMap.TryGetValue(endpoint, out int id))
                {
                    if (_foundDevices.TryGetValue(id, out ILDConnection conn))
                    {
                        _foundDevices.Remove(id);
                        _deviceMap.Remove(endpoint);
                        Console.WriteLine($"{ConnectionType} Lost {conn.ModelKey} at {endpoint}");

                        DeviceLost?.Invoke(this, new ConnectionEventArgs(conn, ConnectionState.Lost));
                    }
                }
            }
        }

        /// <summary>
        /// The scan loop runs on the thread pool; with no loop, _scanningStopped stays true.
        /// </summary>
        public void StartMonitoring()
        {
            if (_disposedValue)
            {
                throw new ObjectDisposedException("This UDP monitor has already been disposed.");
            }

            _running = true;
            if (_scanPeriod > 0)
            {
                _scanningStopped = false;
                // Pre-increment gives this loop a new id and retires any older loop.
                Task.Run(async () => await ScanLoop(++_curLoopId));
            }
        }

        /// <summary>
        /// Clears the running flag, then spins on a pool thread until the current loop reports that
        /// it has stopped.
        /// </summary>
        public async Task StopMonitoring()
        {
            Console.WriteLine("Stopping monitoring of TCP connections.");
            _running = false;
            await Task.Run(() =>
            {
                while (!_scanningStopped) { /*  Wait for the scan to stop */ }
            });
        }

        /// <summary>
        /// Each pass scans when the network is available, then waits _scanPeriod seconds in 500 ms
        /// steps so a stop or restart is noticed quickly. A period of 15 gives 30 steps. Without a
        /// network it polls once a second.
        /// </summary>
        private async Task ScanLoop(int loopId)
        {
            try
            {
                while (_running && loopId == _curLoopId)
                {
                    if (_networkInfo.IsNetworkAvailable)
                    {
                        try
                        {
                            await Scan();
                        }
                        catch (Exception ex)
                        {
                            LogFileStd.WriteLog(ex.Message, Logging);
                        }

                        if (_running)
                        {
                            for (int i = 0; i < _scanPeriod * 2 && loopId == _curLoopId && _running; ++i)
                            {
                                await Task.Delay(500);
                            }
                        }
                    }
                    else if (_running)
                    {
                        await Task.Delay(1000);
                    }
                }

                // Only the current loop marks scanning as stopped, so a retired loop cannot mark a
                // newer one as stopped.
                if (loopId == _curLoopId)
                {
                    _scanningStopped = true;
                }
            }
            catch (Exception ex)
            {
                Console.WriteLine($"TCP Scan Loop died! {ex.ToFullExceptionString()}");
            }
        }

        /// <summary>
        /// Obsolete
        /// </summary>
        [Obsolete]
        public void Refresh()
        {
            // The returned task is not awaited.
            Scan();
        }

        /// <summary>
        /// This scans all monitored end points for devices.
        /// </summary>
        public Task Scan()
        {
            Task result = null;
            Console.WriteLine("Testing known TCP connections");
            List<EndpointEntry> copy = _monitoredEndPoints.ToList();
            List<Task> pingTasks = new List<Task>();
            foreach (EndpointEntry endPoint in copy)
            {
                if (_running && _networkInfo.IsNetworkAvailable)
                {
                    try
                    {
                        // Passing the list lets PingEndpoint add the task it starts for this
                        // endpoint.
                        PingEndpoint(endPoint, pingTasks);
                    }
                    catch (Exception ex)
                    {
                        LogFileStd.WriteLog(ex.Message, Logging);
                    }
                }
                else
                {
                    LogFileStd.WriteLog("The monitor is no longer scanning or has lost network access.", Logging);
                    break;
                }
            }
            try
            {
                result = Task.WhenAll(pingTasks);
            }
            catch (Exception ex)
            {
                LogFileStd.WriteLog(ex.Message, Logging);
            }
            return result;
        }

        /// <summary>
        /// This will scan one network device.
        /// </summary>
        /// <param name="endPoint"></param>
        public virtual Task<bool> PingEndpoint(EndpointEntry endPoint, List<Task> tasks = null)
        {
            var tcs = new TaskCompletionSource<bool>();
            try
            {
                if (_running)
                {
                    lock (_lock)
                    {
                        // Endpoints not in the monitored list resolve to false without any query.
                        if (_monitoredEndPoints.Contains(endPoint))
                        {
                            Task pingTask = _deviceQuery.GetMeterStatus($"{endPoint.Host}:{endPoint.Port}", endPoint.Secure, true)
                                .ContinueWith(async (statusTask) =>
                                {
                                    try
                                    {
                                        var res = await statusTask;
                                        // The result is true when the endpoint was matched to a
                                        // device or reported Busy.
                                        tcs.SetResult(await ProcessScanReponse(res, endPoint));
                                    }
                                    catch (Exception ex)
                                    {
                                        LogFileStd.WriteLog(ex.Message, Logging);
                                        tcs.SetResult(false);
                                    }
                                });
                            tasks?.Add(pingTask);
                        }
                        else
                        {
                            LogFileStd.WriteLog($"{endPoint} is marked as \"excluded\" or \"Don't ping\".", Logging);
                            tcs.SetResult(false);
                        }
                    }
                }
                else
                {
                    LogFileStd.WriteLog("The monitor is no longer running, all responses are being ignored", Logging);
                    tcs.SetResult(false);
                }
            }
            catch (Exception ex)
            {
                // If starting the query fails, the endpoint is dropped; TrySetResult is used
                // because the result may already be set.
                var message = ex.Message;
                LostDevice(endPoint);
                tcs.TrySetResult(false);
            }
            return tcs.Task;
        }

        /// <summary>
        /// Ping a device based on its internal ID.
        /// </summary>
        /// <param name="id">The internal unique device ID</param>
        /// <returns>Whether there was a successful connection to the device.</returns>
        public async Task<bool> PingDevice(int id)
        {
            bool result = false;
            if (_foundDevices.TryGetValue(id, out ILDConnection conn))
            {
                EndpointEntry endPoint = new EndpointEntry(conn);
                result = await PingEndpoint(endPoint);
            }
            return result;
        }

        /// <summary>
        /// Runs synchronously and wraps its result in a completed task. A false result drops the
        /// endpoint in the finally block. That covers not running, a missing Status, an excluded
        /// device and any exception.
        /// </summary>
        protected Task<bool> ProcessScanReponse(JObject statusTask, EndpointEntry endPoint)
        {
            bool result = false;
            try
            {
                if (_running)
                {
                    if (statusTask.TryGetValue("Status", out JToken body) && null != body)
                    {
                        // Each field accepts either key spelling and becomes an empty string when
                        // both are missing.
                        string model = (string)body["sModel"] ?? (string)body["model"] ?? string.Empty;
                        string serialNumber = (string)body["sSerialNumber"] ?? (string)body["serial"] ?? string.Empty;
                        bool sslCapable = ((string)body["fw_ver"] ?? (string)body["fwVer"] ?? string.Empty).VersionGreaterOrEqualTo(4, 1, 0, 0);
                        MeterType type = model.GetMeterTypeFromModel();
                        Security security = Security.None;
                        // Only models containing 831C take a security level from the indicator
                        // bits. ssl_disabled gives Ssl, and ssl_auth8021x overrides it with
                        // AuthenticatedWpa or Authenticated, depending on ssl_auth_secret.
                        if (model?.Contains("831C") == true)
                        {
                            // We found a 831C.
                            Indicator indicators = (Indicator)(uint)body["indicators"];
                            if (indicators.HasFlag(Indicator.ssl_disabled))
                            {
                                security = Security.Ssl;
                            }
                            if (indicators.HasFlag(Indicator.ssl_auth8021x))
                            {
                                if (indicators.HasFlag(Indicator.ssl_auth_secret))
                                {
                                    // We are using WPA
                                    security = Security.AuthenticatedWpa;
                                }
                                else
                                {
                                    // We are authenticating with the SSL
                                    security = Security.Authenticated;
                                }
                            }
                        }

                        // Check to see if this is a fixed site device.
                        if (_deviceManager.ShouldReportFixedSite(endPoint.Host, endPoint.Port))
                        {
                            // A fixed-site match takes precedence; when it succeeds, the non-fixed
                            // path below is skipped.
                            lock (_mutex)
                            {
                                result = FoundFixedDevice(endPoint, type, serialNumber, statusTask, sslCapable, security);
                            }
                        }
                        if (!result)
                        {
                            var unresolved = _deviceManager.GetUnresolvedNonFixedSite(endPoint.Host, endPoint.Port);
                            // Non-fixed devices are matched by type and serial, with any
                            // unresolved entry at this host and port passed along.
                            if (_deviceManager.ShouldReportNonFixedSite(type, serialNumber, unresolved))
                            {
                                lock (_mutex)
                                {
                                    FoundDevice(endPoint, type, serialNumber, statusTask, unresolved, sslCapable, security);
                                    result = true;
                                }
                            }
                            else
                            {
                                LogFileStd.WriteLog($"{endPoint} is marked as excluded", Logging);
                            }
                        }
                        // Runs for every reply that has a Status body, whether or not a device was
                        // matched.
                        DisconnectFromIntEtIfNeeded(endPoint, body);
                    }
                    else
                    {
                        // A Busy reply counts as present, so a busy device is not reported lost.
                        if (statusTask.TryGetValue("Result", out JToken msg) && msg.ToString() == "Busy")
                        {
                            result = true;
                        }
                        else
                        {
                            LogFileStd.WriteLog(statusTask.ToString(Newtonsoft.Json.Formatting.None), Logging);
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                var message = ex.Message;
                LogFileStd.WriteLog($"Unhandled exception thrown when processing the reponse from {endPoint} {message}.", Logging);
                // The finally block calls LostDevice again; the second call does nothing, since
                // the maps no longer hold the endpoint.
                LostDevice(endPoint);
            }
            finally
            {
                if (!result)
                {
                    LostDevice(endPoint);
                }
            }
            return Task.FromResult(result);
        }

        /// <summary>
        /// Matches a fixed-site entry by host and port, resolves or updates it, broadcasts it or
        /// refreshes its stored status, then runs any queued user-field check. It returns true
        /// whenever an entry exists, even a hidden one.
        /// </summary>
        private bool FoundFixedDevice(EndpointEntry endPoint, MeterType type, string serialNumber, JObject response, bool isSslCapable, Security security)
        {
            var result = false;
            KnownMeterEntry match = _deviceManager.GetFixedSite(endPoint.Host, endPoint.Port);
            if (match != null)
            {
                if (match.IsUnresolved())
                {
                    _deviceManager.Resolve(match.Id, type, serialNumber);
                    // Queued here so the check at the end of this method runs on this detection.
                    _needUserFieldChecked.Add(match.Id, match);
                    
                }
                else if (_deviceManager.UpdateFixedSite(match.Id, type, serialNumber))
                {
                    _needUserFieldChecked.Add(match.Id, match);
                }
                if (!_foundDevices.ContainsKey(match.Id) && match?.Hidden != true)
                {
                    BroadcastDeviceFound(endPoint, type, serialNumber, response, isSslCapable, security, match, match.Id);
                }
                else
                {
                    if (_foundDevices.TryGetValue(match.Id, out ILDConnection conn))
                    {
                        // An already found device gets the fresh status reply stored on its
                        // connection.
                        conn.ConnectJsonObject = response;
                    }
                    LogFileStd.WriteLog($"Responding device has already been found {endPoint}.", Logging);
                }
                // Drains entries queued here and those queued earlier by the first-detection
                // handler.
                if (_needUserFieldChecked.TryGetValue(match.Id, out KnownMeterEntry localEntry))
                {
                    _needUserFieldChecked.Remove(localEntry.Id);
                    VerifyUserField(localEntry).SafeFireAndForget();
                    
                }
                result = true;
            }
            return result;
        }

        /// <summary>
        /// With compatibility on, closes the session when INT_ET is 1 or sHldVersion is below 3.03;
        /// a missing sHldVersion counts as 0.0, so it also disconnects. A missing INT_ET does not
        /// equal 1.
        /// </summary>
        private void DisconnectFromIntEtIfNeeded(EndpointEntry endPoint, JToken status)
        {
            if (_slmServerCompatibility)
            {
                if ((int?)status["INT_ET"] == 1 || ((float?)(status["sHldVersion"] ?? 0.0f)) < 3.03f)
                {
                    _deviceQuery.Disconnect($"{endPoint.Host}:{endPoint.Port}", endPoint.Secure);
                }
            }
        }

        #endregion IMonitor

        #region IDisposable Support

        /// <summary>
        /// Acts only on the first call: it stops the running flag and clears and releases the
        /// endpoint list, after which StartMonitoring throws.
        /// </summary>
        protected virtual void Dispose(bool disposing)
        {
            if (!_disposedValue)
            {
                if (disposing)
                {
                    _running = false;
                    _monitoredEndPoints?.Clear();
                    _monitoredEndPoints = null;
                }
                _disposedValue = true;
            }
        }

        public void Dispose()
        {
            // Do not change this code. Put clean-up code in Dispose(bool disposing) above.
            Dispose(true);
        }

        #endregion IDisposable Support
    }
}
