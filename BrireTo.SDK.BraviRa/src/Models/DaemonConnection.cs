/*
 * Extends Connection with a local daemon process. After the inherited HTTP setup finishes,
 * initialization launches the daemon from the path and arguments in the connection parameters and
 * subscribes to its Exited event. An exit that is not part of a deliberate close leads to Restart,
 * until the restart limit is reached and DiedCompletely is raised. Close asks the daemon to shut
 * down over the HTTP client and can kill it. Dispose calls Close before the base class releases
 * that client. The static Build methods format connection strings and the daemon argument line.
 */
namespace BrireTo.SDK.BraviRa.Models
{
    using BrireTo.SDK.LorvaDex.Core;
    using BrireTo.SDK.LorvaDex.Extension;
    using BrireTo.SDK.LorvaDex.Interface;
    using BrireTo.SDK.LorvaDex.Legacy;
    using BrireTo.SDK.LorvaDex.Utilities;
    using Newtonsoft.Json;
    using System;
    using System.Diagnostics;
    using System.Reactive.Disposables;
    using System.Runtime.Serialization;
    using System.Threading;
    using System.Threading.Tasks;
    using BrireTo.SDK.BraviRa.Interface;
    using BrireTo.SDK.BraviRa.Utilities;
    using Newtonsoft.Json.Linq;
    using ReactiveUI;

    [DataContract]
    public class DaemonConnection : Connection, IDaemonConnection
    {
        #region Static Instance Factory Method(s)

        public static Task<DaemonConnection> FactoryCreateAsync()
        {
            var connection = new DaemonConnection();

            return connection.FactoryInitializeAsync();
        }

        public static Task<DaemonConnection> FactoryCreateAsync(ConnectionParams connParams)
        {
            var connection = new DaemonConnection(connParams);

            return connection.FactoryInitializeAsync();
        }

        public static Task<DaemonConnection> FactoryCreateAsync(ConnectionParams connParams, bool isDebug, bool showWindow)
        {
            var connection = new DaemonConnection(connParams, isDebug, showWindow);

            return connection.FactoryInitializeAsync();
        }

        private async Task<DaemonConnection> FactoryInitializeAsync()
        {
            await Initialization;

            return this;
        }

        #endregion Static Instance Factory Method(s)

        #region AsyncInitialization member(s) and method(s)

        private readonly Task _initialization;
        [JsonIgnore]
        [IgnoreDataMember]
        public override Task Initialization => _initialization;

        /// <summary>
        /// Awaiting Connection's initialization first means the HTTP client exists before the
        /// daemon starts. EnableRaisingEvents must be true for Process to raise Exited. If the
        /// launch returns null or throws, no handler is attached and no automatic restart follows.
        /// An ArgumentNullException is ignored, and other exceptions are only turned into strings.
        /// </summary>
        private async Task InitializeAsync()
        {
            await base.Initialization;

            try
            {
                Daemon = StartProcess.Instance.LaunchLDDaemon(_daemonPath, _daemonArgs, _isDebug, _showWindow, ModelKey);
                if (Daemon != null)
                {
                    Daemon.EnableRaisingEvents = true;
                    Daemon.Exited += OnDaemonExited;
                }
            }
            catch (ArgumentNullException) { }
            catch (Exception e)
            {
                e.ToFullExceptionString();
            }
        }

        #endregion AsyncInitialization member(s) and method(s)

        #region Property(ies) / Backing Field(s)

        /// <summary>
        /// Shared by every instance: while true, exits are not restarted and Restart does nothing.
        /// </summary>
        [JsonIgnore]
        [IgnoreDataMember]
        public static bool AllClosing { get; set; } = false;

        private Process _daemon;
        /// <summary>
        /// Gets or sets the daemon process
        /// </summary>
        [JsonIgnore]
        [IgnoreDataMember]
        public Process Daemon
        {
            get => _daemon;
            set => this.RaiseAndSetIfChanged(ref _daemon, value);
        }

        private string _resourcePath;
        /// <summary>
        /// Gets or sets the server resource path
        /// </summary>
        [JsonIgnore]
        [IgnoreDataMember]
        public string ResourcePath
        {
            get => _resourcePath;
            set => this.RaiseAndSetIfChanged(ref _resourcePath, value);
        }

        private string _connectionString;
        /// <summary>
        /// Gets or sets the device connection string
        /// </summary>
        [JsonIgnore]
        [IgnoreDataMember]
        public string ConnectionString
        {
            get => _connectionString;
            set => this.RaiseAndSetIfChanged(ref _connectionString, value);
        }

        private int _usbDeviceId;
        /// <summary>
        /// Gets or sets the usb device id
        /// </summary>
        [JsonIgnore]
        [IgnoreDataMember]
        public int UsbDeviceId
        {
            get => _usbDeviceId;
            set => this.RaiseAndSetIfChanged(ref _usbDeviceId, value);
        }

        /// <summary>
        /// True while this object is stopping its own daemon, so OnDaemonExited and Restart do not
        /// treat that exit as a crash.
        /// </summary>
        private bool _isClosing;
        /// <summary>
        /// Gets or sets whether the daemon is closing
        /// </summary>
        [JsonIgnore]
        [IgnoreDataMember]
        public bool IsClosing
        {
            get => _isClosing;
            set => this.RaiseAndSetIfChanged(ref _isClosing, value);
        }
        #endregion Property(ies) / Backing Field(s)

        #region Event(s)
        /// <summary>
        /// Occurs when the daemon has died completely and
        /// there are no more restarts allowed.
        /// </summary>
        public event EventHandler DiedCompletely;
        #endregion Event(s)

        #region Constructor(s)

        /// <summary>
        /// With a limit of five, the first launch is not counted. Five successful restarts are
        /// allowed, and the next attempt after the fifth disposes the process and raises
        /// DiedCompletely.
        /// </summary>
        private static readonly int MAX_RESTART_COUNT;
        static DaemonConnection()
        {
            MAX_RESTART_COUNT = 5;
        }

        public DaemonConnection() : this(DefaultParams)
        {}

        public DaemonConnection(ConnectionParams connParams)
            : this(connParams, false, false)
        { }

        /// <summary>
        /// A blank daemonPath or daemonArgs throws ArgumentNullException. Daemon initialization
        /// starts last, once every field it reads is set.
        /// </summary>
        public DaemonConnection(ConnectionParams connParams, bool isDebug, bool showWindow)
            : base(connParams)
        {
            _disposables = new CompositeDisposable();

            if (string.IsNullOrWhiteSpace(connParams.daemonPath))
            {
                throw new ArgumentNullException(nameof(connParams.daemonPath));
            }
            _daemonPath = connParams.daemonPath;

            if (string.IsNullOrWhiteSpace(connParams.daemonArgs))
            {
                throw new ArgumentNullException(nameof(connParams.daemonArgs));
            }
            _daemonArgs = connParams.daemonArgs;

            _isDebug = isDebug;
            _showWindow = showWindow;

            _initialization = InitializeAsync();
        }

        #endregion Constructor(s)

        #region Private member(s) and method(s)

        private CompositeDisposable _disposables;
        private readonly string _daemonPath;
        private readonly string _daemonArgs;
        private readonly bool _isDebug;
        private readonly bool _showWindow;
        /// <summary>
        /// Counts successful relaunches only; nothing resets it, so the limit covers the whole
        /// lifetime of this object.
        /// </summary>
        private int _restartCount;
        #endregion Private member(s) and method(s)

        #region Public member(s) and method(s)

        /// <summary>
        /// Example: device id 2 with timeout 5000 gives USB;2;5000.
        /// </summary>
        public static string BuildUsbConnectionString(
            int usbDeviceId,
            int timeOut)
        {
            return $"USB;{usbDeviceId};{timeOut}";
        }

        public static string BuildUsbConnectionString(
            string serial,
            string model,
            int timeOut)
        {
            return BuildConnectionString(ConnectionType.Usb, serial, model, timeOut);
        }

        public static string BuildBleConnectionString(
            string serial,
            string model,
            int timeOut)
        {
            return BuildConnectionString(ConnectionType.Ble, serial, model, timeOut);
        }

        /// <summary>
        /// Any M8 or M7 in the model is shortened to 8 or 7, wherever it occurs, and the type is
        /// written by its enum name. Example: Usb, serial 1234, model M8X, timeout 3000 gives
        /// Usb;S1234M8X;3000. A null model throws NullReferenceException at Replace.
        /// </summary>
        public static string BuildConnectionString(
            ConnectionType ctype,
            string serial,
            string model,
            int timeOut)
        {
            model = model.Replace("M8", "8").Replace("M7", "7");
            return $"{ctype};S{serial}M{model};{timeOut}";
        }

        /// <summary>
        /// Fields are joined with semicolons in the order given, e.g. port 3, baud 9600, password
        /// pw, phone p gives MODEM;3;9600;pw;p.
        /// </summary>
        public static string BuildAnalogConnectionString(
            int modemPort,
            string modemBaud,
            string modemPassword,
            string modemPhone)
        {
            return $"MODEM;{modemPort};{modemBaud};{modemPassword};{modemPhone}";
        }

        public static string BuildRS232ConnectionString(
            int comPort,
            int baudRate)
        {
            return $"RS232;{comPort};{baudRate}";
        }

        /// <summary>
        /// Values are inserted as they are. Example: port 8080, connection string USB;2;5000,
        /// resource path res and the default ignorePassword give -d, the device type name, then -p
        /// 8080 -c USB;2;5000 -r res -ignorePassword. With ignorePassword false, the line ends in a
        /// space.
        /// </summary>
        public static string BuildDaemonArgsString(
            DeviceType deviceType,
            int port,
            string resourcePath,
            string connectionString,
            bool ignorePassword = true)
        {
            string ignorePasswordStr = ignorePassword ? "-ignorePassword" : string.Empty;
            return $"-d {deviceType} -p {port} -c {connectionString} -r {resourcePath} {ignorePasswordStr}";
        }

        /// <summary>
        /// Restarts the daemon that goes along with the connection
        /// correctly accounting for the state of the daemon (running, closing, disposed)
        /// and the current restart count.
        /// </summary>
        public void Restart()
        {
            // Nothing happens during a global or local close, or after disposal.
            if (!AllClosing && !IsClosing && !_isDisposed)
            {
                // The running process is unhooked before Kill so its exit does not re-enter
                // Restart through OnDaemonExited; IsClosing covers the same window.
                if (Daemon != null && (!Daemon.HasExited))
                {
                    IsClosing = true;
                    Daemon.Exited -= OnDaemonExited;
                    Daemon.Kill();
                }

                // A launch that returns null is not counted and attaches no handler, so automatic
                // restarts stop there.
                if (_restartCount < MAX_RESTART_COUNT)
                {
                    Daemon = StartProcess.Instance.LaunchLDDaemon(_daemonPath, _daemonArgs, _isDebug, _showWindow, ModelKey);
                    if (Daemon != null)
                    {
                        Daemon.EnableRaisingEvents = true;
                        Daemon.Exited += OnDaemonExited;
                        _restartCount++;
                    }
                }
                else
                {
                    // At the limit the process is released, and subscribers learn that no further
                    // restarts will happen.
                    Daemon?.Dispose();
                    Daemon = null;
                    DiedCompletely?.Invoke(this, new EventArgs());
                }
                IsClosing = false;
            }
        }

        /// <summary>
        /// Unlike Close, this keeps the Exited handler attached, so the resulting exit triggers
        /// Restart unless a close is in progress. Failures are logged at Critical level, not
        /// thrown.
        /// </summary>
        public void Kill()
        {
            try
            {
                Daemon?.Kill();
            }
            catch(Exception e)
            {
                LogFileStd.Error(e, LogType.Exceptions, LogLevel.Critical);
            }
        }

        /// <summary>
        /// Does nothing when no daemon is attached. The Exited handler and every DiedCompletely
        /// subscriber are removed first, so shutdown triggers neither a restart nor a notification.
        /// </summary>
        public async Task Close(bool waitForClose = false, bool force = false)
        {
            if(Daemon != null)
            {
                IsClosing = true;
                Daemon.Exited -= OnDaemonExited;
                DiedCompletely = null;
                try
                {
                    try
                    {
                        // closeDown waits 4 seconds when waitForClose is set and 100 ms otherwise.
                        // The response is disposed unread, and any failure is swallowed so the
                        // cleanup below still runs.
                        string closeQuery = AppendQuery("/sdk?func=closeDown");

                        int waitTimeMs = waitForClose ? 4000 : 100;
                        using (var cts = new CancellationTokenSource(waitTimeMs))
                        using (await Client.GetAsync(closeQuery, cts.Token))
                        { }
                    }
                    catch (OperationCanceledException e)
                    {
                        e.ToFullExceptionString();
                    }
                    catch (Exception e)
                    {
                        e.ToFullExceptionString();
                    }
                }
                finally
                {
                    // An exited process is always released. A running one is killed and released
                    // only when force is set, after a 50 ms pause; otherwise the reference is kept
                    // with its Exited handler already detached. In every case the connection ends
                    // disconnected and not closing.
                    if(Daemon?.HasExited == true)
                    {
                        Daemon.Dispose();
                        Daemon = null;
                    }
                    else if(force)
                    {
                        try
                        {
                            await Task.Delay(50);

                            if(Daemon?.HasExited == false)
                            {
                                Daemon.Kill();
                            }
                        }
                        catch(Exception e)
                        {
                            e.ToFullExceptionString();
                        }
                        finally
                        {
                            Daemon.Dispose();
                            Daemon = null;
                        }
                    }
                    
                    IsConnected = false;
                    IsClosing = false;
                }
            }
        }

        /// <summary>
        /// Snapshots the current properties plus the stored daemon path and arguments, which the
        /// constructor requires to be non-blank, so the result can build an equivalent connection.
        /// </summary>
        public override ConnectionParams GetConnParamsFromProperties()
        {
            return new ConnectionParams()
            {
                connectionType = ConnectionType,
                deviceType = DeviceType,
                meterType = MeterType,
                serialNumber = SerialNumber,
                host = Host,
                port = Port,
                useSecure = UseSecureComm,
                useDefaultPort = UseDefaultPort,
                isSslCapable = IsSslCapable,
                isSslRequired = IsSslRequired,
                isAuthRequired = IsAuthRequired,

                daemonPath = _daemonPath,
                daemonArgs = _daemonArgs,
            };
        }

        #endregion Public member(s) and method(s)

        #region Event Handlers
        /// <summary>
        /// Detaches from the exited process before deciding whether to relaunch; a relaunch is
        /// skipped during any deliberate close.
        /// </summary>
        private void OnDaemonExited(object sender, EventArgs e)
        {
            if (Daemon != null)
            {
                Daemon.Exited -= OnDaemonExited;
            }

            if (!AllClosing && !IsClosing)
            {
                Restart();
            }
        }
        #endregion Event Handlers

        #region IDisposable Support
        private bool _isDisposed;
        public override bool IsDisposed
        {
            get => _isDisposed;
            set => this.RaiseAndSetIfChanged(ref _isDisposed, value);
        }

        /// <summary>
        /// This code added to correctly implement the disposable pattern.
        /// </summary>
        protected override void Dispose(bool disposing)
        {
            // Close(true, true) runs synchronously before base.Dispose because it sends closeDown
            // through Client, which Connection.Dispose releases. It can block for about four
            // seconds and runs whether or not disposing is true.
            try
            {
                if (!_isDisposed)
                {
                    if (disposing)
                    {
                        _disposables?.Dispose();
                        _disposables = null;
                    }

                    if (Daemon != null)
                    {
                        AsyncHelper.RunSync(() => Close(true, true));
                    }

                    IsDisposed = true;
                }
            }
            finally
            {
                base.Dispose(disposing);
            }
        }
        #endregion IDisposable Support
    }

}
