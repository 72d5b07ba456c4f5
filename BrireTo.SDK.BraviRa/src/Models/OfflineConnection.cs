using BrireTo.SDK.LorvaDex.Core;
using BrireTo.SDK.LorvaDex.Interface;
using BrireTo.SDK.LorvaDex.Utilities;
using ReactiveUI;
using System.Runtime.Serialization;
using System.Threading;
using System.Threading.Tasks;

namespace BrireTo.SDK.BraviRa.Models
{
    [DataContract]
    public class OfflineConnection : Base.ConnectionBase, IActivatableViewModel
    {
        private readonly Task _initialization;
        private System.Reactive.Disposables.CompositeDisposable _disposables;

        /// <summary>
        /// C# does not allow asynchronous constructors, so async initialization calls
        /// have to be made this way.
        /// </summary>
        /// <returns>The instance reference will become valid after awaiting this function</returns>
        public static Task<OfflineConnection> FactoryCreateAsync()
        {
            OfflineConnection connection = new OfflineConnection();
            return connection.FactoryInitializeAsync();
        }

        /// <summary>
        /// C# does not allow asynchronous constructors, so async initialization calls
        /// have to be made this way.
        /// </summary>
        /// <returns>The instance reference will become valid after awaiting this function</returns>
        public static Task<OfflineConnection> FactoryCreateAsync(ConnectionParams connParams)
        {
            OfflineConnection connection = new OfflineConnection(connParams);
            return connection.FactoryInitializeAsync();
        }

        private async Task<OfflineConnection> FactoryInitializeAsync()
        {
            await Initialization;
            return this;
        }

        /// <summary>
        /// Task that represents ongoing initialization.
        /// </summary>
        [Newtonsoft.Json.JsonIgnore]
        [IgnoreDataMember]
        public override Task Initialization
        {
            get { return _initialization; }
        }

        private async Task InitializeAsync()
        {
            await base.Initialization;
        }

        /// <summary>
        /// Initializes a new instance of the <see cref="OfflineConnection"/> class.
        /// </summary>
        public OfflineConnection() : this(DefaultParams)
        {
        }

        /// <summary>
        /// Initializes a new instance of the <see cref="OfflineConnection"/> class.
        /// </summary>
        /// <param name="connParams">The connection parameters of the target meter or device</param>
        public OfflineConnection(ConnectionParams connParams) : base(connParams)
        {
            _disposables = new System.Reactive.Disposables.CompositeDisposable();

            this.IsSecure = false;
            this.Protocol = "http";
            this.IsConnected = false;

            _initialization = InitializeAsync();
        }

        /// <summary>
        /// Connects to meter, and returns a response object containing
        /// information to identify the meter and verify a successful connection.
        /// </summary>
        /// <returns>JSON response object</returns>
        public override JsonResponse Connect()
        {
            return AsyncHelper.RunSync(() => ConnectAsync());
        }

        /// <summary>
        /// Connects to meter using the specified query, and returns a response
        /// object containing information to identify the meter and verify a successful connection.
        /// </summary>
        ///
        /// <param name="query">The connection query to send to the meter</param>
        ///
        /// <returns>JSON response object</returns>
        public override JsonResponse Connect(string query)
        {
            return Connect(query, CancellationToken.None);
        }

        /// <summary>
        /// Connects to meter using the specified query, and returns a response
        /// object containing information to identify the meter and verify a successful connection.
        /// Allows the user to cancel the command while it is running.
        /// </summary>
        ///
        /// <exception cref="OperationCanceledException">The slave meter queried was not ready to respond before the cancellation token was signaled</exception>
        ///
        /// <param name="query">The connection query to send to the meter</param>
        /// <param name="ct">The CancellationToken for cancelling the command operation</param>
        ///
        /// <returns>JSON response object</returns>
        public override JsonResponse Connect(string query, CancellationToken ct)
        {
            return AsyncHelper.RunSync(() => ConnectAsync(query, ct));
        }

        /// <summary>
        /// Connects to meter, and returns a response
        /// object containing information to identify the meter and verify a successful connection.
        /// </summary>
        ///
        /// <returns>JSON response object</returns>
        public async override Task<JsonResponse> ConnectAsync()
        {
            StatusInfoFlag flags = StatusInfoFlag.ComponentVersion;

            return await ConnectAsync(string.Format("/sdk?func=getStatusInfo&flags={0}", flags));
        }

        /// <summary>
        /// Connects to meter using the specified query, and returns a response
        /// object containing information to identify the meter and verify a successful connection.
        /// </summary>
        ///
        /// <param name="query">The connection query to send to the meter</param>
        ///
        /// <returns>JSON response object</returns>
        public override Task<JsonResponse> ConnectAsync(string query)
        {
            return ConnectAsync(query, CancellationToken.None);
        }

        /// <summary>
        /// Connects to meter using the specified query, and returns a response
        /// object containing information to identify the meter and verify a successful connection.
        /// Allows the user to cancel the command while it is running.
        /// </summary>
        ///
        /// <exception cref="OperationCanceledException">The slave meter queried was not ready to respond before the cancellation token was signaled</exception>
        ///
        /// <param name="query">The connection query to send to the meter</param>
        /// <param name="ct">The CancellationToken for cancelling the command operation</param>
        ///
        /// <returns>JSON response object</returns>
        public override Task<JsonResponse> ConnectAsync(string query, CancellationToken ct)
        {
            return Task.FromResult(new JsonResponse());
        }

        /// <summary>
        /// Sends a request to the specified meter to run a job at the given address.
        ///
        /// Response is the raw data stream.
        /// </summary>
        ///
        /// <exception cref="OperationCanceledException">The slave meter queried was not ready to respond before the cancellation token was signaled</exception>
        ///
        /// <param name="query">Request representing job to execute on the meter</param>
        /// <param name="body">Post body to send</param>
        /// <param name="ct">Token to use for cancelling the request</param>
        ///
        /// <returns>Response from the server</returns>
        public override Task<RawResponse> GetRawAsync(
            string query,
            byte[] body,
            CancellationToken ct
        )
        {
            return Task.FromResult(new RawResponse());
        }

        /// <summary>
        /// Sends a request to the specified meter to run a job at the given address.
        ///
        /// Response body expected to be JSON string.
        /// </summary>
        ///
        /// <exception cref="OperationCanceledException">The slave meter queried was not ready to respond before the cancellation token was signaled</exception>
        ///
        /// <param name="query">Request representing job to execute on the meter</param>
        /// <param name="body">Post body to send</param>
        /// <param name="ct">Token to use for cancelling the request</param>
        ///
        /// <returns>Response from the server</returns>
        public override Task<JsonResponse> GetJsonAsync(
            string query,
            byte[] body,
            CancellationToken ct
        )
        {
            return Task.FromResult(new JsonResponse() { Json = new Newtonsoft.Json.Linq.JObject() });
        }

        private bool _isDisposed;

        /// <summary>
        /// Indicates that the connection has been disposed already.
        /// </summary>
        public override bool IsDisposed
        {
            get { return _isDisposed; }
            set { this.RaiseAndSetIfChanged(ref _isDisposed, value); }
        }

        protected override void Dispose(bool disposing)
        {
            try
            {
                if (!_isDisposed)
                {
                    if (disposing)
                    {
                        _disposables?.Dispose(); _disposables = null;
                    }
                    this.IsDisposed = true;
                }
            }
            finally
            {
                base.Dispose(disposing);
            }
        }
    }
}
