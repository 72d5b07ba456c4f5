/*
 * Declares a device connection: addressing and security settings, session state, and an HttpClient
 * with its handler. It also declares sync and Task-returning calls that yield JsonResponse,
 * RawResponse or a Stream. The Get query families come as overloads that add a byte[] body and
 * then a CancellationToken. Key and URL refresh methods, handler and client factories, and
 * RefreshHttpClient recompute derived values from the connection's properties. The connection is
 * disposable, exposes WaitForInit for async initialization, publishes cookie changes as an
 * observable, and declares an async HandleFailure event.
 */
using System;
using System.Net.Http;
using System.Threading;
using System.Threading.Tasks;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using BrireTo.SDK.LorvaDex.Core;
using BrireTo.SDK.LorvaDex.Legacy;
using BrireTo.SDK.LorvaDex.Utilities;
using ReactiveUI;

namespace BrireTo.SDK.LorvaDex.Interface
{
    public interface ILDConnection : IDisposable, IAsyncInitialization, IActivatableViewModel
    {
        /// <summary>
        /// This is an observable stream of LDCookie values, separate from the SessionCookie
        /// property, for subscribers that need each change rather than only the current value.
        /// </summary>
        IObservable<LDCookie> CookieUpdated { get; }

        ConnectionType ConnectionType { get; set; }
        DeviceType DeviceType { get; set; }
        MeterType MeterType { get; set; }
        string SerialNumber { get; set; }
        string FirmwareVersion { get; set; }
        /// <summary>
        /// Host/Port and TcpHost/TcpPort are two separate address pairs, and nothing here requires
        /// them to match.
        /// </summary>
        string Host { get; set; }
        ushort Port { get; set; }
        string TcpHost { get; set; }
        ushort TcpPort { get; set; }
        string Protocol { get; set; }
        string BaseUrl { get; set; }
        bool UseSecureComm { get; set; }
        bool UseDefaultPort { get; set; }
        bool IsSecure { get; set; }
        bool IsSslCapable { get; set; }
        bool IsSslRequired { get; set; }
        bool IsAuthRequired { get; set; }
        Security Security { get; set; }

        bool IsConnected { get; set; }
        bool IsDisposed { get; set; }

	int Id { get; }

	string ModelKey { get; }
	/// <summary>
	/// ModelKey and ConnKey are get-only; RefreshAllKeys recalculates both, so they are derived
	/// rather than assigned.
	/// </summary>
	string ConnKey { get; }

	JObject ConnectJsonObject { get; set; }

	/// <summary>
	/// JsonIgnore marks ConnParams to be skipped by Newtonsoft serialization; GetConnParamsAsJson
	/// and GetConnParamsFromProperties are separate ways to obtain the parameters.
	/// </summary>
	[JsonIgnore]
	ConnectionParams ConnParams { get; set; }

        /// <summary>
        /// Handler and Client are both settable, and CreateHttpClient takes a handler, so a client
        /// and the handler it was built from can be replaced together.
        /// </summary>
        HttpMessageHandler Handler { get; set; }
        HttpClient Client { get; set; }
        string SessionId { get; set; }
        LDCookie SessionCookie { get; set; }
        TimeSpan Timeout { get; set; }
        JObject LoginUserInfo { get; set; }

        bool ShowDebug { get; set; }
        string ClassAndKey { get; set; }

        JsonSanitization Sanitization { get; }

        // Json queries
        JsonResponse Connect();

        JsonResponse Connect(string query);

        JsonResponse Connect(string query, CancellationToken token);

        Task<JsonResponse> ConnectAsync();

        Task<JsonResponse> ConnectAsync(string query);

        Task<JsonResponse> ConnectAsync(string query, CancellationToken token);

        // Raw queries
        RawResponse GetRaw(string query);

        RawResponse GetRaw(string query, byte[] body);

        RawResponse GetRaw(string query, byte[] body, CancellationToken ct);

        Task<RawResponse> GetRawAsync(string query);

        Task<RawResponse> GetRawAsync(string query, byte[] body);

        Task<RawResponse> GetRawAsync(string query, byte[] body, CancellationToken ct);

        /// <summary>
        /// This is the only stream-returning call and it has no body overload, so a request that
        /// needs a body must go through GetRaw or GetJson.
        /// </summary>
        Task<System.IO.Stream> GetStreamAsync(string query, CancellationToken ct);

        // Json queries
        JsonResponse GetJson(string query);

        JsonResponse GetJson(string query, byte[] body);

        JsonResponse GetJson(string query, byte[] body, CancellationToken ct);

        Task<JsonResponse> GetJsonAsync(string query);

        Task<JsonResponse> GetJsonAsync(string query, byte[] body);

        Task<JsonResponse> GetJsonAsync(string query, byte[] body, CancellationToken ct);

        /// <summary>
        /// The single-argument form takes no URL, so whatever it appends to must come from the
        /// connection's own state; the two-argument form takes the URL explicitly.
        /// </summary>
        string AppendQuery(string query);

        string AppendQuery(string url, string query);

        Task WaitForInit();

        /// <summary>
        /// Recalculates the following keys:
        ///    ModelKey
        ///    ConnKey
        /// </summary>
        Task RefreshAllKeys();

        Task RefreshBaseUrl();

        JObject GetConnParamsAsJson();

        ConnectionParams GetConnParamsFromProperties();

        /// <summary>
        /// Gets a new handler with options based on the properties in this connection.
        /// You may use the optional handler to pass some additional options you may need.
        /// </summary>
        Task<HttpMessageHandler> GetHandler(HttpMessageHandler handler);

        Task<HttpClient> CreateHttpClient(HttpMessageHandler handler);

        Task RefreshHttpClient();

        event AsyncEventHandler<HandleRequestFailureEventArgs> HandleFailure;

        void SetToSecure(string protocol);
    }
}
