/*
 * Tracks meters reported by a device detector and keeps one daemon connection per meter id. An
 * Attached event queues the id in _toProcess and starts FoundDevice. For M24x, M24 and M25 meters,
 * FoundDevice first runs a boot-mode check in a separate process. A meter in boot mode is excluded
 * and rechecked in the background. Any other meter gets a connection from CreateConnection, stored
 * in _foundDevices, and AttemptConnection then retries connecting and raises DeviceFound. A
 * Detached event or a connection dying completely goes through LostDevice, which removes and
 * disposes the connection and raises DeviceLost; _lock guards changes to _foundDevices.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using System.Threading.Tasks;
using GalaSoft.MvvmLight.Messaging;
using BrireTo.SDK.LorvaDex.Core;
using BrireTo.SDK.LorvaDex.Extension;
using BrireTo.SDK.LorvaDex.Interface;
using BrireTo.SDK.LorvaDex.Legacy;
using BrireTo.SDK.LorvaDex.Utilities;
using BrireTo.SDK.BraviRa.Interface;
using BrireTo.SDK.BraviRa.Models;
using BrireTo.SDK.BraviRa.Utilities;
using Newtonsoft.Json.Linq;
using NeoSmart.AsyncLock;

namespace BrireTo.SDK.BraviRa.Monitors
{
    public class LocalMonitor : IMonitor, IDisposable
    {
        /// <summary>
        /// Serializes changes to _foundDevices and each connect attempt in AttemptConnection;
        /// LostDevice takes it synchronously with Lock(), the other methods with LockAsync().
        /// </summary>
        private AsyncLock _lock = new AsyncLock();
        /// <summary>
        /// Keeps connection creation in FoundDevice from overlapping with Dispose, which holds it
        /// while the detector is stopped and the connections are closed.
        /// </summary>
        private AsyncLock _detectorLock = new AsyncLock();
        private bool _showHLD;
        private KnownMeterManager _deviceManager;

        private IPersistenceManager _options;

        private IDeviceDetector _detector;

        private IDaemonFactory _daemonFactory;

        /// <summary>
        /// Connections keyed by meter entry id; at most one per id, since CreateConnection disposes
        /// and replaces an earlier one.
        /// </summary>
        private Dictionary<int, IDaemonConnection> _foundDevices = new Dictionary<int, IDaemonConnection>();

        /// <summary>
        /// Ids that were attached but have no connection yet, guarded by locking the set itself.
        /// FoundDevice creates a connection only if the id is still here, and LostDevice removes it
        /// when no connection exists, so a detach that arrives first cancels the creation.
        /// </summary>
        private HashSet<int> _toProcess = new HashSet<int>();

        private bool _isDisposed;

        public event EventHandler<ConnectionEventArgs> DeviceFound;
        public event AsyncEventHandler<ConnectionEventArgs> DeviceLost;

        public ConnectionType ConnectionType => _detector.ConnectionType;

        /// <summary>
        /// Static and shared by every monitor; once true, AttemptConnection stops its loop and
        /// takes no further retry delay.
        /// </summary>
        public static bool ShuttingDown { get; set; } = false;

        public LogType Logging { get; } = LogType.Detections;

        /// <summary>
        /// Runs the daemon as a separate process with the inbootmode command, the serial number and
        /// the numeric meter type, and blocks the calling thread until it exits. An exit code of 1
        /// means boot mode; any other code means not.
        /// </summary>
        private bool IsMeterInBootMode(string serialNumber, MeterType type)
        {
            var path = StartProcess.Instance.ResolveHLDPath();
            var process = StartProcess.Instance.LaunchLDDaemon(path, $"inbootmode {serialNumber} {(int)type}", false, _showHLD, "bootModeTest");
            process.WaitForExit();
            return (process.ExitCode == 1);
        }

        /// <summary>
        /// The persisted Server/ShowHLD option takes precedence, and the showHLD argument is only
        /// its default. With a null detector no handlers are attached, and StartMonitoring and Stop
        /// do nothing.
        /// </summary>
        public LocalMonitor(KnownMeterManager devMan, IDeviceDetector detector, IDaemonFactory daemonFactory, bool showHLD = false)
        {
            _deviceManager = devMan;
            _options = _deviceManager.PersistenceManager;
            _daemonFactory = daemonFactory;
            _showHLD = _options.Get<bool>("Server", "ShowHLD", showHLD);

            _detector = detector;
            if (_detector != null)
            {
                _detector?.Initialize();
                _detector.Attached += _detector_Attached;
                _detector.Detached += _detector_Detached;
            }
        }

        /// <summary>
        /// Calls the handler once per stored connection and completes when all the returned tasks
        /// do; with no connections it completes at once.
        /// </summary>
        public async Task ScheduleTrigger(Func<ILDConnection, Task> handler)
        {
            await Task.WhenAll(_foundDevices.Values.Select((connection) => handler.Invoke(connection)));
        }

        public void Refresh()
        {
            _detector.Refresh();
        }

        public void StartMonitoring()
        {
            _detector?.Start();
        }

        /// <summary>
        /// Runs Stop on a thread-pool thread so the caller can await it.
        /// </summary>
        public async Task StopMonitoring()
        {
            await Task.Run(() =>
            {
                this.Stop();
            });
        }

        public void Stop()
        {
            _detector?.Stop();
        }

        private void _detector_Detached(object sender, DeviceDetectionEventArgs e)
        {
            LostDevice(e.Entry);
        }

        /// <summary>
        /// The id is queued before FoundDevice starts, so a detach arriving before the connection
        /// exists can still cancel it. The task FoundDevice returns is not awaited, so its
        /// exceptions are not observed here.
        /// </summary>
        private void _detector_Attached(object sender, DeviceDetectionEventArgs e)
        {
            lock (_toProcess) { _toProcess.Add(e.Entry.Id); }
            FoundDevice(e.Entry, e.AuthRequired);
        }

        /// <summary>
        /// Does nothing if the id already has a connection. Boot-mode meters get no connection from
        /// this call; every other meter gets a connection created under _detectorLock and then
        /// connected.
        /// </summary>
        private async Task FoundDevice(KnownMeterEntry entry, bool authRequired)
        {
            var id = entry.Id;
            var key = MeterKeyProvider.GetMeterKey(entry.Type, entry.SerialNumber);
            Console.WriteLine("Found Device: " + key ?? "");
            if (!_foundDevices.ContainsKey(id))
            {
                bool inBootMode = false;
                switch (entry.Type)
                {
                    case MeterType.M24x:
                    case MeterType.M24:
                    case MeterType.M25:
                        {
                            // The five-second delay below gives the daemon's boot loader test time
                            // to run before the probe.
                            Console.WriteLine("LocalMonitor: FoundDevice(" + key + "): Checking if meter is in boot mode..." ?? "");
                            // wait until the HLD boot loader test will run before probing the daemon for inboot mode.
                            await Task.Delay(TimeSpan.FromSeconds(5));

                            inBootMode = IsMeterInBootMode(entry.SerialNumber, entry.Type);

                            Console.WriteLine($"LocalMonitor: FoundDevice({key}): IsMeterInBootMode(): {inBootMode}" ?? "");
                        }
                        break;
                    default:
                        inBootMode = false;
                        break;
                }
                if (_detector != null)
                {
                    IDaemonConnection conn = null;
                    if (inBootMode == true)
                    {
                        // Runs in the background, so FoundDevice returns with conn still null and
                        // tries no connection for this attach. After 10 s the meter is checked
                        // again. If it is still in boot mode, a FoundMeterInBootLoader message
                        // carries its id, serial number and numeric type; otherwise the meter is
                        // included again.
                        Task.Run(async () =>
                        {
                            _deviceManager.Exclude(entry.Id); // exclude this meter from the list of meters to monitor
                            await Task.Delay(TimeSpan.FromSeconds(10));

                            // recheck the boot mode, since it might exit quickly
                            inBootMode = IsMeterInBootMode(entry.SerialNumber, entry.Type);
                            if (inBootMode == true)
                            {
                                Messenger.Default.Send(new MessagePayload("FoundMeterInBootLoader", new JObject()
                                {
                                    {"id" , entry.Id },
                                    {"sn" , entry.SerialNumber },
                                    {"type" , (int)entry.Type }
                                }));
                            }
                            else
                            {
                                await _deviceManager.Include(entry.Id); // restore this meter with the list of meters to monitor
                            }
                        }).SafeFireAndForget();
                    }
                    else
                    {
                        using (await _detectorLock.LockAsync())
                        {
                            // If the detector is no longer active, no connection is created; the
                            // using block releases the lock on return.
                            if (_detector.Active == false)
                                return;

                            try
                            {
                                bool queued;
                                // If LostDevice removed the id during the delays or the wait for
                                // the lock, the meter was detached and no connection is made.
                                lock (_toProcess) { queued = _toProcess.Contains(id); }
                                if (queued)
                                {
                                    var deviceType = LDConvert.GetDeviceTypeFromMeterType(entry.Type);

                                    // The id is removed before the await, so the same attach
                                    // cannot lead to a second connection.
                                    lock (_toProcess) { _toProcess.Remove(id); }
                                    conn = await CreateConnection(entry.Type, entry.SerialNumber, id, deviceType, authRequired);
                                }
                            }
                            catch (Exception ex)
                            {
                                var s = ex.ToFullExceptionString();
                                Console.WriteLine("LocalMonitor: FoundDevice(" + key + "): Creating the Connection threw an exception: " + s ?? "");
                            }
                        }
                    }

                    // Runs after _detectorLock is released, so a long retry loop does not hold up
                    // Dispose or the creation of connections for other meters.
                    if (conn != null)
                    {
                        await AttemptConnection(key, conn);
                    }
                }
            }
        }

        /// <summary>
        /// Addresses the daemon on the loopback address with port 0 and no secure transport. The
        /// daemon path comes from the same resolver the boot-mode check uses.
        /// </summary>
        private ConnectionParams CreateConnectionParams(MeterType type, string serialNumber, int id, DeviceType deviceType, bool authRequired = false)
        {

            ConnectionParams conParams = new ConnectionParams()
            {
                connectionType = _detector.ConnectionType,
                deviceType = deviceType,
                meterType = type,
                serialNumber = serialNumber,
                host = "127.0.0.1",
                port = 0,
                useSecure = false,
                useDefaultPort = false,
                daemonPath = StartProcess.Instance.ResolveHLDPath(),
                isAuthRequired = authRequired,
                id = id
            };
            return conParams;
        }



        private async Task<IDaemonConnection> CreateConnection(MeterType type, string serialNumber, int id, DeviceType deviceType, bool authRequired = false)
        {
            IDaemonConnection conn = null;

            var conParams = CreateConnectionParams(type, serialNumber, id, deviceType, authRequired);

            var model = LDConvert.GetModelFromMeterType(type);
            var connectionString = DaemonConnection.BuildConnectionString(_detector.ConnectionType, serialNumber, model, conParams.timeOutMS);
            var resourcePath = StartProcess.Instance.ResolveHLDResourcePath();
            // Passes the port, the numeric device type and the connection string built from
            // connection type, serial number, model and timeout. The resource path is quoted so a
            // path with spaces stays one argument.
            conParams.daemonArgs = $"-p {conParams.port} -d {(int)deviceType} -c {connectionString} -r \"{resourcePath}\"";

            conn = this._daemonFactory.Create(conParams, LDEnvironmentLegacy.Debug, _showHLD);

            if (conn != null)
            {
                // Keys are refreshed before the lock is taken, so a slow refresh does not block
                // other meters' connection work.
                await conn.RefreshAllKeys();

                using (await _lock.LockAsync())
                {
                    // Subscribed before the connection is stored, so a connection that dies
                    // completely after it is stored reaches LostDevice.
                    conn.DiedCompletely += Conn_DiedCompletely;
                    if (_foundDevices.ContainsKey(id))
                    {
                        _foundDevices[id].Dispose();
                        _foundDevices[id] = conn;
                    }
                    else
                    {
                        _foundDevices.Add(id, conn);
                    }
                }
            }

            return conn;
        }

        /// <summary>
        /// Makes up to 30 connect attempts. A reply whose Json holds a Status or status object
        /// counts as success. Each failed reply uses up a try and waits 5 s. When the count left is
        /// a multiple of ten, the daemon is restarted first. Example: repeated failures leave 29,
        /// 28 and so on; restarts happen at 20 and 10, and at 0 the result is false with no restart
        /// or delay. That is 29 waits, about 145 s plus the connect time.
        /// </summary>
        private async Task AttemptConnection(string key, IDaemonConnection conn)
        {
            bool? connected = null;
            int triesLeft = 30;

            while (triesLeft > 0 && connected == null && ShuttingDown == false && conn != null && conn.IsDisposed == false)
            {
                // The lock is held across ConnectAsync, so CreateConnection for other meters
                // waits behind each attempt. The restart and the five-second delay run after it is
                // released: a restart that gives up reports the loss, which takes the lock.
                bool retryDelay = false, restart = false;
                using (await _lock.LockAsync())
                {
                    // If the connection was lost or replaced in the meantime, the loop ends and
                    // the failure path below closes it and reports the failure.
                    if (_foundDevices.TryGetValue(conn.Id, out var c) && c == conn)
                    {
                        using (var result = await conn.ConnectAsync())
                        {

                            if ((result?.Json?["Status"] ?? result?.Json?["status"]) is JObject status)
                            {
                                try
                                {
                                    // A missing fw_ver gives an empty version string.
                                    conn.FirmwareVersion = (status["fw_ver"] ?? "").ToString().Trim();

                                    // DeviceFound handlers run while _lock is held.
                                    DeviceFound?.Invoke(this, new ConnectionEventArgs(conn, ConnectionState.Found));
                                    connected = true;
                                    Console.WriteLine($"Succeeded in connecting to {conn.ModelKey} on {conn.BaseUrl}");
                                }
                                catch (Exception ex)
                                {
                                    var s = ex.ToFullExceptionString();
                                    Console.WriteLine("LocalMonitor: AttemptConnection(" + conn?.ModelKey + " on " + conn?.BaseUrl + "): Exception: " + s ?? "");
                                    // When the status is parsed or the handler throws, the attempt
                                    // is retried and uses up a try.
                                    if (--triesLeft == 0)
                                        connected = false;
                                    else if (ShuttingDown == false)
                                        retryDelay = true;
                                }
                            }
                            else
                            {
                                Console.WriteLine($"Failed in connecting to {conn.ModelKey} on {conn.BaseUrl}");

                                var t = --triesLeft;

                                if (t == 0)
                                {
                                    connected = false;
                                }
                                else if (ShuttingDown == false)
                                {

                                    restart = triesLeft % 10 == 0;
                                    retryDelay = true;
                                }
                            }
                        }

                    }
                    else
                    {
                        connected = false;
                    }
                }
                if (restart)
                    conn.Restart();
                if (retryDelay)
                    await Task.Delay(5000);
            }
            // Only a definite failure closes the connection without waiting and sends
            // HwelnoVoFailure with the meter key. Leaving the loop because of shutdown or disposal
            // leaves connected null and does neither.
            if (connected == false)
            {
                await conn.Close(waitForClose: false, force: false);
                Messenger.Default.Send(new MessagePayload("HwelnoVoFailure", key));
            }

        }

        /// <summary>
        /// Unsubscribes before calling LostDevice, so this connection is not reported again through
        /// this event.
        /// </summary>
        private void Conn_DiedCompletely(object sender, EventArgs e)
        {
            if (sender is IDaemonConnection conn)
            {
                var entry = _deviceManager.GetEntry(conn.Id);
                conn.DiedCompletely -= Conn_DiedCompletely;
                LostDevice(entry);
            }
        }

        /// <summary>
        /// Removes and disposes the connection for the entry. If the connection had its own daemon,
        /// its port goes back to the factory, and DeviceLost is then raised. If no connection
        /// exists yet, the id is dropped from _toProcess instead, so a pending FoundDevice creates
        /// none.
        /// </summary>
        private void LostDevice(KnownMeterEntry entry)
        {
            // The lookup and removal are under _lock, as in CreateConnection and AttemptConnection.
            IDaemonConnection conn;
            bool found;
            // Taken synchronously because the detector and DiedCompletely handlers that call this
            // method are not async.
            using (_lock.Lock())
            {
                found = _foundDevices.Remove(entry.Id, out conn);
            }
            if (found)
            {

                // Port and daemon presence are read before Dispose, while the connection is still
                // live.
                var port = conn.Port;
                var standalone = conn.Daemon != null;

                Console.WriteLine($"{ConnectionType} Lost {conn.ModelKey} at {conn.Host}:{conn.Port}");

                conn?.Dispose();
                if (standalone)
                {
                    _daemonFactory.ReturnPort(port);
                }
                // DeviceLost handlers are invoked without being awaited and receive the disposed
                // connection.
                DeviceLost?.Invoke(this, new ConnectionEventArgs(conn, ConnectionState.Lost));
            }
            else
            {
                lock (_toProcess) { _toProcess.Remove(entry.Id); }
            }
        }

        /// <summary>
        /// Runs only once; later calls do nothing. Detector handlers are removed before the
        /// connections are closed, so no new attach starts work during teardown.
        /// </summary>
        protected virtual void Dispose(bool disposing)
        {
            if (!_isDisposed)
            {
                if (disposing)
                {
                    using (_detectorLock.Lock())
                    {
                        // stop detector & devices from Local/Remote Monitoring
                        Stop();
                        if (_detector != null)
                        {
                            _detector.Attached -= _detector_Attached;
                            _detector.Detached -= _detector_Detached;
                            _detector.Dispose();
                        }

                        Dictionary<ILDConnection, Task> tasks = new Dictionary<ILDConnection, Task>();
                        foreach (var item in _foundDevices)
                        {
                            var conn = item.Value;
                            if (conn != null)
                            {
                                // Each close is started with force set and without waiting for it;
                                // all of them then share one five-second limit.
                                tasks.Add(conn, conn.Close(false, true));
                            }
                        }
                        try
                        {
                            // A connection whose close task has not finished after 5 s is killed.
                            // An exception from the wait, such as a faulted close, is logged and
                            // teardown continues.
                            if (!Task.WaitAll(tasks.Select((t) => t.Value).ToArray(), (int)TimeSpan.FromSeconds(5).TotalMilliseconds))
                            {
                                var failed = tasks.Where((t) => t.Value.IsCompleted == false);
                                LogFileStd.WriteLog(() => $"{failed.Count()} HLD(s) failed to close in the given time limits, kill processes...");
                                foreach (var task in failed)
                                {
                                    IDaemonConnection daeConn = task.Key as IDaemonConnection;
                                    daeConn?.Kill();
                                }
                            }
                        }
                        catch (Exception ex)
                        {
                            LogFileStd.Error(ex, LogType.General, LogLevel.Error);
                        }
                    }

                    // Cleared after the lock is released; a later Refresh or ConnectionType call
                    // has no detector to use.
                    _detector = null;
                }

                _isDisposed = true;
            }
        }

        public void Dispose()
        {
            Dispose(true);
        }
    }
}
