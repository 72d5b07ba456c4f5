/*
 * Wraps an HTTP connection to a device daemon. Each constructor stores an optional message handler
 * and starts asynchronous initialization at once; it waits for the base class, refreshes keys and
 * the base URL, then resolves a handler and builds an HttpClient bound to that URL. The static
 * factories hand the object out only after that initialization finishes. ConnectAsync sends a
 * status query, keeps the returned JSON in ConnectJsonObject with status fields under both long
 * and short names, and marks the connection connected on success. The synchronous Connect
 * overloads block on the async ones.
 */
namespace BrireTo.SDK.BraviRa.Models
{
    using BrireTo.SDK.LorvaDex.Core;
    using BrireTo.SDK.LorvaDex.Extension;
    using BrireTo.SDK.LorvaDex.Interface;
    using BrireTo.SDK.LorvaDex.Utilities;
    using BrireTo.SDK.BraviRa.Base;
    using Newtonsoft.Json;
    using Newtonsoft.Json.Linq;
    using System;
    using System.Linq;
    using System.Net.Http;
    using System.Reactive.Disposables;
    using System.Reactive.Subjects;
    using System.Runtime.Serialization;
    using System.Threading;
    using System.Threading.Tasks;
    using GalaSoft.MvvmLight.Ioc;
    using ReactiveUI;

    [DataContract]
    public class Connection : ConnectionBase
    {
        #region Static Instance Factory Method(s)

        /// <summary>
        /// Each factory returns the instance its constructor built, but only after the
        /// Initialization task completes, so an initialization failure surfaces through the
        /// returned task.
        /// </summary>
        public static Task<Connection> FactoryCreateAsync()
        {
            var connection = new Connection();

            return connection.FactoryInitializeAsync();
        }

        public static Task<Connection> FactoryCreateAsync(ConnectionParams connParams)
        {
            var connection = new Connection(connParams);

            return connection.FactoryInitializeAsync();
        }

        public static Task<Connection> FactoryCreateAsync(ConnectionParams connParams, HttpMessageHandler handler)
        {
            var connection = new Connection(connParams, handler);

            return connection.FactoryInitializeAsync();
        }

        private async Task<Connection> FactoryInitializeAsync()
        {
            await Initialization;

            return this;
        }

        #endregion Static Instance Factory Method(s)

        #region AsyncInitialization member(s) and method(s)

        /// <summary>
        /// Started once in the constructor and exposed through the Initialization override;
        /// subclasses that await base.Initialization wait on this task.
        /// </summary>
        private readonly Task _initialization;
        [JsonIgnore]
        [IgnoreDataMember]
        public override Task Initialization => _initialization;

        /// <summary>
        /// The order matters: BaseUrl must be refreshed before CreateHttpClient because the
        /// client's BaseAddress is built from it. The handler is resolved first and passed in, so
        /// the client does not own it, and Dispose releases it separately.
        /// </summary>
        private async Task InitializeAsync()
        {
            await base.Initialization;
            await RefreshAllKeys();
            await RefreshBaseUrl();
            Handler = await GetHandler(Handler);
            Client = await CreateHttpClient(Handler);
        }

        #endregion AsyncInitialization member(s) and method(s)

        #region Constructor(s)

        static Connection()
        {
        }

        public Connection() : this(DefaultParams)
        {
        }

        public Connection(ConnectionParams connParams)
            : this(connParams, null)
        {
        }

        /// <summary>
        /// Handler is assigned before InitializeAsync starts so GetHandler sees the caller's
        /// handler; null means a default handler is resolved during initialization.
        /// </summary>
        public Connection(ConnectionParams connParams, HttpMessageHandler handler)
            : base(connParams)
        {
            Handler = handler;
            _disposables = new CompositeDisposable();

            _initialization = InitializeAsync();
        }

        #endregion Constructor(s)

        #region Private member(s) and method(s)

        private CompositeDisposable _disposables;

        #endregion Private member(s) and method(s)

        #region ConnectionBase override(s)

        /// <summary>
        /// A non-null handler is returned unchanged. For null, the handler comes from the
        /// IHttpClientFactory registered in SimpleIoc; if the factory is null or its result is not
        /// an HttpClientHandler, a new HttpClientHandler with cookies off is used. The result is an
        /// already completed task.
        /// </summary>
        public override Task<HttpMessageHandler> GetHandler(HttpMessageHandler handler)
        {
            if(handler is null)
            {
                IHttpClientFactory factory = SimpleIoc.Default.GetInstance<IHttpClientFactory>();
                handler = factory?.GetHttpClientHandler();

                bool hasClientHandler = handler is HttpClientHandler;

                if(!hasClientHandler)
                {
                    handler = new HttpClientHandler()
                    {
                        UseCookies = false,
                    };
                }
            }

            return Task.FromResult(handler);
        }

        /// <summary>
        /// Returns null when building the client throws, for example when BaseUrl is not an
        /// absolute URI, because the catch block does not rethrow.
        /// </summary>
        public override async Task<HttpClient> CreateHttpClient(HttpMessageHandler handler)
        {
            HttpClient result = null;

            try
            {
                bool disposeHandler = false;
                // A handler created here is owned by the client and disposed with it; a
                // caller-supplied handler is not disposed by the client.
                if(handler is null)
                {
                    handler = await GetHandler(null);
                    disposeHandler = true;
                }

                result = new HttpClient(handler, disposeHandler)
                {
                    Timeout = Timeout,
                    BaseAddress = new Uri(BaseUrl)
                };
                // Setting ConnectionClose to false keeps the Connection: close header off
                // requests.
                result.DefaultRequestHeaders.ConnectionClose = false;
            }
            catch(Exception e)
            {
               e.ToFullExceptionString();
            }

            return result;
        }

        /// <summary>
        /// Disposes the current client, refreshes BaseUrl, then builds a new client from null, so a
        /// fresh handler is resolved and owned by the new client; the Handler property is left as
        /// it was. Each stage is followed by a one-second wait.
        /// </summary>
        public override async Task RefreshHttpClient()
        {
            if(Client != null)
            {
                Client.Dispose();
                await Task.Delay(1000);
                Client = null;
            }

            await RefreshBaseUrl();

            Client = await CreateHttpClient(null);

            await Task.Delay(1000);
        }
        #endregion ConnectionBase override(s)

        #region Connect method(s)

        /// <summary>
        /// Blocks on ConnectAsync through Result; a fault arrives wrapped in an AggregateException.
        /// </summary>
        public override JsonResponse Connect()
        {
            return ConnectAsync().Result;
        }

        public override JsonResponse Connect(string query)
        {
            return Connect(query, CancellationToken.None);
        }

        public override JsonResponse Connect(string query, CancellationToken ct)
        {
            return AsyncHelper.RunSync(() => ConnectAsync(query, ct));
        }

        /// <summary>
        /// Probes the daemon with getStatusInfo and a 15-second limit. A timeout sets
        /// ErrorConnectionTimeout; any other exception sets ErrorDaemonUnknown and appends its
        /// message. If the daemon answers ErrorDaemonNoPage, a getpagestatus probe without a time
        /// limit replaces that response.
        /// </summary>
        public override async Task<JsonResponse> ConnectAsync()
        {
            JsonResponse response = new JsonResponse();

            using (var cts = new CancellationTokenSource(15000))
            {
                // The flags are combined with OR and sent as their integer value in the query
                // string.
                StatusInfoFlag uiFlags =
                    StatusInfoFlag.GSI_FLG_ERROR_INFO |
                    StatusInfoFlag.GSI_FLG_DEVICE_INFO |
                    StatusInfoFlag.GSI_FLG_MEMORY_INFO;
                string query = $"/sdk?func=getStatusInfo&flags={(int)uiFlags}";

                try
                {
                    response?.Dispose();
                    response = await ConnectAsync(query, cts.Token);
                }
                catch (OperationCanceledException e)
                {
                    e.ToFullExceptionString();

                    response.Error = LDError.ErrorConnectionTimeout;
                }
                catch (Exception e)
                {
                    string message = e.ToFullExceptionString();

                    response.Error = LDError.ErrorDaemonUnknown;
                    response.ErrorMsg += message;
                }
            }

            if (!response.Success && ((int)LDError.ErrorDaemonNoPage == (int)response.Error))
            {
                try
                {
                    response = await ConnectAsync("/sdk?func=getpagestatus");
                }
                catch (Exception e)
                {
                    string message = e.ToFullExceptionString();

                    response.Error = LDError.ErrorDaemonUnknown;
                    response.ErrorMsg += message;
                }
            }

            if (!response.Success && ((int)LDError.ErrorDaemonUnknown == (int)response.Error))
            {
                string message =
                    $"Failed to establish a connection to {BaseUrl}" +
                    $"{Environment.NewLine}" +
                    $"Exception: {response.ErrorMsg}";
            }

            return response;
        }

        public override Task<JsonResponse> ConnectAsync(string query)
        {
            return ConnectAsync(query, CancellationToken.None);
        }

        /// <summary>
        /// A successful reply becomes ConnectJsonObject. If its Result string contains Error, the
        /// response turns into a failure whose Error is ResultCode cast to LDError, or
        /// ErrorDaemonUnknown when ResultCode is missing. A missing Result reads as an empty string
        /// and counts as success. Any exception, including a Json value that is not an object,
        /// becomes ErrorDaemonUnknown.
        /// </summary>
        public override async Task<JsonResponse> ConnectAsync(string query, CancellationToken ct)
        {
            JsonResponse result = new JsonResponse();

            try
            {
                result?.Dispose();
                result = await GetJsonAsync(query, null, ct).ConfigureAwait(false);

                if (result?.Success ?? false)
                {
                    ConnectJsonObject = (JObject)result.Json;

                    string resultStr = (string)ConnectJsonObject["Result"] ?? "";
                    if (resultStr.Contains("Error"))
                    {
                        result.Success = false;
                        result.Error = (LDError?)((int?)ConnectJsonObject["ResultCode"]) ?? LDError.ErrorDaemonUnknown;
                    }
                }

                // This method only ever sets IsConnected to true; a failed call leaves it
                // unchanged.
                if (result?.Success ?? false)
                {
                    IsConnected = true;

                    // Status is accepted with either long prefixed names or short names. This
                    // block makes both spellings present and copies four identity fields to the
                    // top level.
                    if (ConnectJsonObject.ContainsKey("Status"))
                    {
                        JObject jStatus = (JObject)ConnectJsonObject["Status"];
                        // The long name wins when both exist. Example: Status holding only
                        // sSerialNumber A1 gives top-level serial A1, sSerialNumber A1 is written
                        // back, and Replicate then adds serial A1 inside Status.
                        ConnectJsonObject["serial"] = jStatus["sSerialNumber"] ?? jStatus["serial"];
                        ConnectJsonObject["model"] = jStatus["sModel"] ?? jStatus["model"];
                        ConnectJsonObject["fwVer"] = jStatus["fw_ver"] ?? jStatus["fwVer"];
                        ConnectJsonObject["hldVer"] = jStatus["sHldVersion"] ?? jStatus["hldVer"];

                        jStatus["sSerialNumber"] = ConnectJsonObject["serial"];
                        jStatus["sModel"] = ConnectJsonObject["model"];
                        jStatus["fw_ver"] = ConnectJsonObject["fwVer"];
                        jStatus["sHldVersion"] = ConnectJsonObject["hldVer"];

                        Replicate(jStatus, "sSerialNumber", "serial");
                        Replicate(jStatus, "sModel", "model");
                        Replicate(jStatus, "fw_ver", "fwVer");
                        Replicate(jStatus, "sHldVersion", "hldVer");
                        // The remaining pairs are only mirrored inside Status and are not copied
                        // to the top level.
                        Replicate(jStatus, "nErrorFlags", "errorFlags");
                        Replicate(jStatus, "nMode", "mode");
                        Replicate(jStatus, "uiStatusFlags", "statusFlags");
                        Replicate(jStatus, "uiRunFlags", "runFlags");
                        Replicate(jStatus, "free_mem_kb", "freeMem");
                        Replicate(jStatus, "total_mem_kb", "totalMem");
                        Replicate(jStatus, "file_count", "fileCount");
                        Replicate(jStatus, "fBatVolt", "batVolt");
                        Replicate(jStatus, "fExtVolt", "extVolt");
                        Replicate(jStatus, "LockMode", "lockMode");
                        Replicate(jStatus, "sPreamp", "preamp");
                    }
                }
            }
            catch (Exception e)
            {
                string message = e.ToFullExceptionString();

                result.Success = false;
                result.Error = LDError.ErrorDaemonUnknown;
                result.ErrorMsg += Environment.NewLine + "Exception: " + message;
            }

            return result;
        }

        /// <summary>
        /// Copies the value to the missing name when exactly one of the two keys exists; with both
        /// or neither present nothing changes. Example: {"nMode": 2} with nMode and mode becomes
        /// {"nMode": 2, "mode": 2}.
        /// </summary>
        private void Replicate(JObject json, string a, string b)
        {
            if(!json.ContainsKey(a) && json.ContainsKey(b))
            {
                json[a] = json[b];
            }

            if(!json.ContainsKey(b) && json.ContainsKey(a))
            {
                json[b] = json[a];
            }
        }
        #endregion Connect method(s)

        #region IDisposable Support
        private bool _isDisposed;
        public override bool IsDisposed
        {
            get => _isDisposed;
            // Raises a ReactiveUI property-change notification when the value changes.
            set => this.RaiseAndSetIfChanged(ref _isDisposed, value);
        }

        /// <summary>
        /// This code added to correctly implement the disposable pattern.
        /// </summary>
        protected override void Dispose(bool disposing)
        {
            // Resources are released only on the first call with disposing true. The fields are
            // nulled even if one Dispose throws, and base.Dispose runs in every case, including
            // repeat calls.
            try
            {
                if (!_isDisposed)
                {
                    if (disposing)
                    {
                        try
                        {
                            _disposables?.Dispose();
                            // Disposed explicitly because the client built during initialization
                            // does not own this handler.
                            Handler?.Dispose();
                            Client?.Dispose();
                        }
                        finally
                        {
                            _disposables = null;
                            Handler = null;
                            Client = null;
                        }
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
