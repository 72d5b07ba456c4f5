/*
 * Holds the shared state and HTTP request path for meter connections. The constructor works out
 * secure mode, port and protocol from a ConnectionParams, sets up reactive model and connection
 * keys, and starts subscriptions that keep the client's session and cookie headers in step with
 * SessionId and SessionCookie. Requests go through GetRawAsync, which sends GET or POST over
 * Client, takes a session cookie from the reply and lets HandleFailure subscribers ask for a
 * retry. The GetJson variants then replace meter placeholders and parse the body. Subclasses
 * create the client, and RefreshBaseUrl must run before the cookie jar or relative queries can use
 * BaseUrl.
 */
namespace BrireTo.SDK.BraviRa.Base
{
	using System;
	using System.Collections.Concurrent;
	using System.Linq;
	using System.Net.Http;
	using System.Net.Http.Headers;
	using System.Reactive;
	using System.Reactive.Disposables;
	using System.Reactive.Linq;
	using System.Runtime.Serialization;
	using System.Text;
	using System.Text.RegularExpressions;
	using System.Threading;
	using System.Threading.Tasks;
	using BrireTo.SDK.LorvaDex.Core;
	using BrireTo.SDK.LorvaDex.Extension;
	using BrireTo.SDK.LorvaDex.Interface;
	using BrireTo.SDK.LorvaDex.Legacy;
	using BrireTo.SDK.LorvaDex.MVVM;
	using BrireTo.SDK.LorvaDex.Utilities;
	using BrireTo.SDK.BraviRa.Utilities;
	using Newtonsoft.Json;
	using Newtonsoft.Json.Linq;
	using ReactiveUI;

	[DataContract]
	public abstract class ConnectionBase : ReactiveObservableBase, ILDConnection
	{
		/// <summary>
		/// Started by the constructor from InitializeAsync and exposed through Initialization and
		/// WaitForInit.
		/// </summary>
		private readonly Task _initialization;
		protected ConnectionType _connectionType;
		protected DeviceType _deviceType;
		protected MeterType _meterType;
		protected string _serialNumber;
		protected string _firmwareVersion;
		protected string _host;
		protected ushort _port;
		protected string _tcpHost;
		protected ushort _tcpPort;
		protected string _protocol;
		private string _baseUrl;
		protected bool _useSecureComm;
		protected bool _useDefaultPort;
		protected bool _isSecure;
		protected bool _isSslCapable;
		protected bool _isSslRequired;
		protected bool _isAuthRequired;
		protected Security _security;
		private bool _isConnected;
		/// <summary>
		/// Backs ModelKey. It is fed by a WhenAnyValue pipeline built in the constructor and
		/// released with _disposables.
		/// </summary>
		private readonly ObservableAsPropertyHelper<string> _modelKey;
		private readonly ObservableAsPropertyHelper<string> _connKey;
		/// <summary>
		/// Flipping either toggle re-fires its key pipeline, so the key is recomputed even when
		/// MeterType, SerialNumber and ConnectionType have not changed; RefreshAllKeys relies on
		/// this.
		/// </summary>
		private bool _modelKeyToggle;
		private bool _connKeyToggle;
		protected JObject _connectJsonObject;
		protected ConnectionParams _connParams;
		protected HttpMessageHandler _handler;
		protected HttpClient _client;
		protected string _sessionId;
		protected LDCookie _sessionCookie;
		protected TimeSpan _timeout;
		protected JObject _userInfo;
		/// <summary>
		/// Owns the key pipelines and the cookie subscription; Dispose releases them and then sets
		/// this field to null.
		/// </summary>
		private CompositeDisposable _disposables;
		private bool _isDisposed;

		/// <summary>
		/// Used by the parameterless constructor. Every instance built that way gets this same
		/// JObject instance as its ConnectJsonObject, so a change to it is seen by all of them.
		/// </summary>
		protected static ConnectionParams DefaultParams = new ConnectionParams
		{
			connectionType = ConnectionType.None,
			deviceType = DeviceType.None,
			meterType = MeterType.None,
			serialNumber = string.Empty,
			firmwareVersion = string.Empty,
			host = LDConstants.IPv4Localhost,
			port = LDConstants.DefaultNonSecurePort,
			useSecure = false,
			useDefaultPort = true,
			isSslCapable = false,
			isSslRequired = false,
			isAuthRequired = false,
			security = Security.None,
			daemonPath = string.Empty,
			daemonArgs = string.Empty,
			connectJsonObject = new JObject()
		};

		protected ConnectionBase()
			: this(DefaultParams)
		{
		}

		protected ConnectionBase(ConnectionParams connParams)
			: base()
		{
			this._disposables = new CompositeDisposable();
			this.ConnParams = connParams;
			this.ConnectionType = connParams.connectionType;
			this.DeviceType = connParams.deviceType;
			this.MeterType = connParams.meterType;
			this.SerialNumber = connParams.serialNumber;
			this.FirmwareVersion = connParams.firmwareVersion;
			this.Host = connParams.host;
			this.Port = connParams.port;
			// Only TCP and UDP can be secure. For USB and every other type, UseSecureComm is false
			// even when isSslRequired is set.
			this.UseSecureComm = (ConnectionType.TCP == this.ConnectionType || ConnectionType.UDP == this.ConnectionType)
				? (connParams.useSecure || connParams.isSslRequired)
				: false;
			// True when the given port matches the default for the chosen mode. For example, TCP
			// with useSecure and the secure default port gives true, while a custom port such as
			// 8080 gives false and is kept below.
			this.UseDefaultPort = this.UseSecureComm
				? (LDConstants.DefaultSecurePort == this.Port)
				: (LDConstants.DefaultNonSecurePort == this.Port);
			this.IsSslCapable = connParams.isSslCapable;
			this.IsSslRequired = connParams.isSslRequired;
			this.IsAuthRequired = connParams.isAuthRequired;
			this.Security = connParams.security;
			// A timeOutMS of 0 means 60 * 1000 = 60000 ms; any other value is used as given, so
			// 5000 gives five seconds.
			this.Timeout = TimeSpan.FromMilliseconds(0 == connParams.timeOutMS ? 60 * 1000 : connParams.timeOutMS);

			this.Id = connParams.id;
			this.ConnectJsonObject = connParams.connectJsonObject;

			// Needs both SSL capability and a request for secure comms, unless SSL is required.
			// Trace: TCP, useSecure true, isSslCapable false, isSslRequired false and the secure
			// default port give UseDefaultPort true but IsSecure false, so the next statement
			// moves Port to the non-secure default.
			this.IsSecure = (this.IsSslCapable && this.UseSecureComm) || this.IsSslRequired;
			this.Port = this.UseDefaultPort
				? (this.IsSecure ? LDConstants.DefaultSecurePort : LDConstants.DefaultNonSecurePort)
				: this.Port;

			// USB always uses http, even when IsSecure is true through isSslRequired. TCP, UDP and
			// any other type use https only when IsSecure is true.
			switch (this.ConnectionType)
			{
				case ConnectionType.USB:
					this.Protocol = "http";
					break;
				case ConnectionType.TCP:
				default:
					this.Protocol = this.IsSecure
						? "https"
						: "http";
					break;
			}

			// Computed once here so ModelKey already has a value before the scheduler delivers the
			// first pipeline result.
			string key = MeterKeyProvider.GetMeterKey(this.MeterType, this.SerialNumber);
			// Updates arrive on RxApp.MainThreadScheduler. Blank keys are filtered out, so
			// ModelKey keeps its last non-blank value and does not go empty when the inputs can't
			// produce a key.
			this._modelKey = this.WhenAnyValue(
					x => x.MeterType,
					x => x.SerialNumber,
					x => x.ConnectionType,
					x => x.ModelKeyToggle)
				.Select((y) => MeterKeyProvider.GetMeterKey(this.MeterType, this.SerialNumber))
				.Where((s) => !string.IsNullOrWhiteSpace(s))
				.ToProperty(this, x => x.ModelKey, key, false, RxApp.MainThreadScheduler)
				.DisposeWith(_disposables);

			// Same pattern as ModelKey, but the connection key also depends on ConnectionType.
			key = MeterKeyProvider.GetConnectionKey(this.MeterType, this.SerialNumber, this.ConnectionType);
			this._connKey = this.WhenAnyValue(
					x => x.MeterType,
					x => x.SerialNumber,
					x => x.ConnectionType,
					x => x.ConnKeyToggle)
				.Select((y) => MeterKeyProvider.GetConnectionKey(this.MeterType, this.SerialNumber, this.ConnectionType))
				.Where((s) => !string.IsNullOrWhiteSpace(s))
				.ToProperty(this, x => x.ConnKey, key, false, RxApp.MainThreadScheduler)
				.DisposeWith(_disposables);

			this._initialization = this.InitializeAsync();
		}

		private async Task InitializeAsync()
		{
			// Task.Delay(0) returns an already completed task, so the subscriptions below are made
			// before the constructor returns.
			await Task.Delay(0);
			try
			{
				// Replaces the X-SessionId default header each time SessionId changes while Client
				// is set. Assigning a Client later does not add the header until SessionId changes
				// again.
				this.WhenAnyValue(x => x.SessionId)
					.Where(_ => null != this.Client)
					.Subscribe(_ =>
					{
						this.Client?.DefaultRequestHeaders.Remove("X-SessionId");
						this.Client?.DefaultRequestHeaders.Add("X-SessionId", this.SessionId);
					});

				this.WhenAnyValue(x => x.Protocol, x => x.Host, x => x.Port)
					.Select(y =>
					{
						return Unit.Default;
					})
					.Subscribe();

				// Publish().RefCount() lets every subscriber of CookieUpdated share one
				// subscription to SessionCookie changes.
				this.CookieUpdated = this.WhenAnyValue(x => x.SessionCookie).Publish().RefCount();
				this.CookieUpdated
					.Subscribe(_ =>
					{
						// The Cookie header is always removed first, so a cleared SessionCookie
						// leaves no stale cookie on later requests.
						string credentialStr = this.SessionCookie?.ToString();
						this.Client?.DefaultRequestHeaders.Remove("Cookie");
						if (!string.IsNullOrEmpty(credentialStr))
						{
							this.Client?.DefaultRequestHeaders.Add("Cookie", credentialStr);
						}

						// The shared jar is keyed by BaseUrl, which this class sets only in
						// RefreshBaseUrl, so that method should run before a session cookie is
						// stored.
						if (null != LDCookieManager.CookieJar)
						{
							if (this.SessionCookie != null)
							{
								LDCookieManager.CookieJar.SetSessionCookie(this.BaseUrl, this.SessionCookie);
							}
							else
							{
								LDCookieManager.CookieJar.DeleteSessionCookie(this.BaseUrl);
							}
						}
					}).DisposeWith(this._disposables);
			}
			catch (Exception ex)
			{
				string exMsg = ex.ToFullExceptionString();
			}
		}

		#region Properties

		[DataMember]
		public ConnectionType ConnectionType
		{
			get { return this._connectionType; }
			set
			{
				this.RaiseAndSetIfChanged(ref this._connectionType, value);
			}
		}

		[DataMember]
		public DeviceType DeviceType
		{
			get { return this._deviceType; }
			set
			{
				this.RaiseAndSetIfChanged(ref this._deviceType, value);
			}
		}

		[DataMember]
		public MeterType MeterType
		{
			get { return this._meterType; }
			set
			{
				this.RaiseAndSetIfChanged(ref this._meterType, value);
			}
		}

		[DataMember]
		public string SerialNumber
		{
			get { return this._serialNumber; }
			set
			{
				this.RaiseAndSetIfChanged(ref this._serialNumber, value);
			}
		}

		[DataMember]
		public string FirmwareVersion
		{
			get { return this._firmwareVersion; }
			set
			{
				this.RaiseAndSetIfChanged(ref this._firmwareVersion, value);
			}
		}

		[DataMember]
		public string Host
		{
			get { return this._host; }
			set
			{
				this.RaiseAndSetIfChanged(ref this._host, value);
			}
		}

		[DataMember]
		public ushort Port
		{
			get { return this._port; }
			set
			{
				this.RaiseAndSetIfChanged(ref this._port, value);
			}
		}

		[DataMember]
		public string TcpHost
		{
			get { return this._tcpHost; }
			set
			{
				this.RaiseAndSetIfChanged(ref this._tcpHost, value);
			}
		}

		[DataMember]
		public ushort TcpPort
		{
			get { return this._tcpPort; }
			set
			{
				this.RaiseAndSetIfChanged(ref this._tcpPort, value);
			}
		}

		[DataMember]
		public string Protocol
		{
			get { return this._protocol; }
			set
			{
				this.RaiseAndSetIfChanged(ref this._protocol, value);
			}
		}

		[JsonIgnore]
		[IgnoreDataMember]
		public string BaseUrl
		{
			get { return this._baseUrl; }
			set
			{
				this.RaiseAndSetIfChanged(ref this._baseUrl, value);
			}
		}

		[DataMember]
		public bool UseSecureComm
		{
			get { return this._useSecureComm; }
			set
			{
				this.RaiseAndSetIfChanged(ref this._useSecureComm, value);
			}
		}

		[DataMember]
		public bool UseDefaultPort
		{
			get { return this._useDefaultPort; }
			set
			{
				this.RaiseAndSetIfChanged(ref this._useDefaultPort, value);
			}
		}

		[DataMember]
		public bool IsSecure
		{
			get { return this._isSecure; }
			set
			{
				this.RaiseAndSetIfChanged(ref this._isSecure, value);
			}
		}

		[DataMember]
		public bool IsSslCapable
		{
			get { return this._isSslCapable; }
			set
			{
				this.RaiseAndSetIfChanged(ref this._isSslCapable, value);
			}
		}

		[DataMember]
		public bool IsSslRequired
		{
			get { return this._isSslRequired; }
			set
			{
				this.RaiseAndSetIfChanged(ref this._isSslRequired, value);
			}
		}

		[DataMember]
		public bool IsAuthRequired
		{
			get { return this._isAuthRequired; }
			set
			{
				this.RaiseAndSetIfChanged(ref this._isAuthRequired, value);
			}
		}

		[DataMember]
		public Security Security
		{
			get { return this._security; }
			set
			{
				this.RaiseAndSetIfChanged(ref this._security, value);
			}
		}

		[DataMember]
		public int Id { get; set; }

		[DataMember]
		public bool IsConnected
		{
			get { return this._isConnected; }
			set
			{
				this.RaiseAndSetIfChanged(ref this._isConnected, value);
			}
		}

		[JsonIgnore]
		[IgnoreDataMember]
		public virtual string ModelKey
		{
			get { return this._modelKey.Value; }
		}

		[JsonIgnore]
		[IgnoreDataMember]
		public virtual string ConnKey
		{
			get { return this._connKey.Value; }
		}

		[JsonIgnore]
		[IgnoreDataMember]
		public virtual bool ModelKeyToggle
		{
			get { return this._modelKeyToggle; }
			set
			{
				this.RaiseAndSetIfChanged(ref this._modelKeyToggle, value);
			}
		}

		[JsonIgnore]
		[IgnoreDataMember]
		public virtual bool ConnKeyToggle
		{
			get { return this._connKeyToggle; }
			set
			{
				this.RaiseAndSetIfChanged(ref this._connKeyToggle, value);
			}
		}

		[DataMember]
		public JObject ConnectJsonObject
		{
			get { return this._connectJsonObject; }
			set
			{
				this.RaiseAndSetIfChanged(ref this._connectJsonObject, value);
			}
		}

		[DataMember]
		public ConnectionParams ConnParams
		{
			get { return this._connParams; }
			set
			{
				this.RaiseAndSetIfChanged(ref this._connParams, value);
			}
		}

		[JsonIgnore]
		[IgnoreDataMember]
		public HttpMessageHandler Handler
		{
			get { return this._handler; }
			set
			{
				this.RaiseAndSetIfChanged(ref this._handler, value);
			}
		}

		[JsonIgnore]
		[IgnoreDataMember]
		public HttpClient Client
		{
			get { return this._client; }
			set
			{
				this.RaiseAndSetIfChanged(ref this._client, value);
			}
		}

		[JsonIgnore]
		[IgnoreDataMember]
		public string SessionId
		{
			get { return this._sessionId; }
			set
			{
				this.RaiseAndSetIfChanged(ref this._sessionId, value);
			}
		}

		[JsonIgnore]
		[IgnoreDataMember]
		public LDCookie SessionCookie
		{
			get { return this._sessionCookie; }
			set
			{
				this.RaiseAndSetIfChanged(ref this._sessionCookie, value);
			}
		}

		public IObservable<LDCookie> CookieUpdated { get; protected set; }

		[JsonIgnore]
		[IgnoreDataMember]
		public TimeSpan Timeout
		{
			get { return this._timeout; }
			set
			{
				this.RaiseAndSetIfChanged(ref this._timeout, value);
			}
		}

		[JsonIgnore]
		[IgnoreDataMember]
		public JObject LoginUserInfo
		{
			get { return this._userInfo; }
			set
			{
				this.RaiseAndSetIfChanged(ref this._userInfo, value);
			}
		}

		[JsonIgnore]
		[IgnoreDataMember]
		public bool ShowDebug { get; set; }

		[JsonIgnore]
		[IgnoreDataMember]
		public string ClassAndKey { get; set; }

		// GetJson turns the meter's "---" and "nan" placeholders into numbers before parsing.
		[JsonIgnore]
		[IgnoreDataMember]
		public JsonSanitization Sanitization { get; protected set; } = JsonSanitization.InvalidTokens;

		#region Events
		/// <summary>
		/// Raised by GetRawAsync on each failed attempt; a subscriber decides through the event
		/// args whether the request is sent again.
		/// </summary>
		public event AsyncEventHandler<HandleRequestFailureEventArgs> HandleFailure;
		#endregion

		#endregion

		#region Methods

		/// <summary>
		/// The argument is not used; the base returns a new HttpClientHandler.
		/// </summary>
		public virtual Task<HttpMessageHandler> GetHandler(HttpMessageHandler handler)
		{
			return Task.FromResult((HttpMessageHandler)new HttpClientHandler());
		}

		/// <summary>
		/// The base returns null, and this class never assigns Client itself. A subclass must
		/// supply the client, or every request in GetRawAsync takes the failure path.
		/// </summary>
		public virtual Task<HttpClient> CreateHttpClient(HttpMessageHandler handler)
		{
			return Task.FromResult((HttpClient)null);
		}

		/// <summary>
		/// Does nothing in the base. GetRawAsync calls it after an unexpected exception so a
		/// subclass can rebuild its client.
		/// </summary>
		public virtual Task RefreshHttpClient()
		{
			return Task.CompletedTask;
		}

		public abstract JsonResponse Connect();

		public abstract JsonResponse Connect(string query);

		public abstract JsonResponse Connect(string query, CancellationToken ct);

		public abstract Task<JsonResponse> ConnectAsync();

		public abstract Task<JsonResponse> ConnectAsync(string query);

		public abstract Task<JsonResponse> ConnectAsync(string query, CancellationToken ct);

		public virtual RawResponse GetRaw(string query)
		{
			return this.GetRaw(query, (byte[])null, CancellationToken.None);
		}

		public virtual RawResponse GetRaw(string query, byte[] body)
		{
			return this.GetRaw(query, body, CancellationToken.None);
		}

		/// <summary>
		/// Blocks on GetRawAsync through AsyncHelper.RunSync. An exception escaping that call is
		/// recorded in the result as UnhnownError, with the full exception text appended to
		/// ErrorMsg.
		/// </summary>
		public virtual RawResponse GetRaw(string query, byte[] body, CancellationToken ct)
		{
			var result = new RawResponse();
			try
			{
				result?.Dispose();
				result = AsyncHelper.RunSync<RawResponse>(() => this.GetRawAsync(query, body, ct));
			}
			catch (Exception ex)
			{
				string exMsg = ex.ToFullExceptionString();
				result.Success = false;
				result.Error = LDError.UnhnownError;
				result.ErrorMsg += Environment.NewLine + "Exception: " + exMsg;
			}

			return result;
		}

		public virtual Task<RawResponse> GetRawAsync(string query)
		{
			return this.GetRawAsync(query, (byte[])null, CancellationToken.None);
		}

		public virtual Task<RawResponse> GetRawAsync(string query, byte[] body)
		{
			return this.GetRawAsync(query, body, CancellationToken.None);
		}

		/// <summary>
		/// Loops until a request succeeds, the failure handler declines a retry, or an unexpected
		/// exception occurs. A null or empty body sends a GET; any other body is sent as POST
		/// content.
		/// </summary>
		public virtual async Task<RawResponse> GetRawAsync(string query, byte[] body, CancellationToken ct)
		{
			var result = new RawResponse();
			bool done = false;
			while (!done)
			{
				try
				{
					HttpResponseMessage response = null;
					HttpRequestMessage req = null;
					ByteArrayContent content = null;
					try
					{
						if (null == body || 0 == body.Length)
						{
							req = new HttpRequestMessage(HttpMethod.Get, query);
						}
						else
						{
							content = new ByteArrayContent(body);
							req = new HttpRequestMessage(HttpMethod.Post, query) { Content = content };
						}

						// Without a Client no request is sent and response stays null, which is
						// handled below as a failure.
						if (null != this.Client)
						{
							string credentialStr = this.SessionCookie?.ToString();
							if (!string.IsNullOrEmpty(credentialStr))
							{
								req.Headers.Add("Cookie", credentialStr);
							}
							response = await this.Client.SendAsync(req, ct).ConfigureAwait(false);
						}
					}
					catch (HttpRequestException hre)
					{
						string hreMsg = hre.ToFullExceptionString();
					}
					finally
					{
						req?.Dispose();
						content?.Dispose();
					}

					// Both a null response and a non-2xx status take the else branch.
					if (response?.IsSuccessStatusCode ?? false)
					{
						if(response.Headers.Contains("Set-Cookie"))
						{
							foreach(var ck in response.Headers.GetValues("Set-Cookie"))
							{
								// The first Set-Cookie value that contains "sessionid" in any
								// letter case becomes SessionCookie. Through CookieUpdated, that
								// also updates the Cookie header and the cookie jar.
								if (ck.ToLower().Contains("sessionid"))
								{
									this.SessionCookie = LDCookie.Parse(ck);
									break;
								}
							}
						}
						result.Data = await response.Content.ReadAsByteArrayAsync().ConfigureAwait(false);
						result.Success = true;
						done = true;
					}
					else
					{
						// A subscriber sees the query, the body, the response (null after a
						// transport error) and the token. Setting Retry repeats the whole request,
						// with any new token taken from args. Without a subscriber the loop ends
						// after one failed attempt, and Success is never set to true.
						var handleFailure = this.HandleFailure;
						if (null != handleFailure)
						{
							var args = new HandleRequestFailureEventArgs
							{
								Query = query,
								Payload = body,
								Response = response,
								CancelationToken = ct
							};
							await handleFailure(this, args);
							if (args.Retry)
							{
								ct = args.CancelationToken;
							}
							else
							{
								done = true;
							}
						}
						else
						{
							done = true;
						}
					}

					response = null;
					req = null;
					content = null;
				}
				catch (Exception ex)
				{
					// Other exceptions end the loop here. These include cancellation and failures
					// in the handler or in reading the content.
					done = true;
					await this.RefreshHttpClient();
					string exMsg = ex.ToFullExceptionString();
					result.Success = false;
					result.Error = LDError.UnhnownError;
					result.ErrorMsg += Environment.NewLine + "Exception: " + exMsg;
				}
			}

			return result;
		}

		public virtual async Task<System.IO.Stream> GetStreamAsync(string query, CancellationToken ct)
		{
			return await this.Client?.GetStreamAsync(query);
		}

		public virtual JsonResponse GetJson(string query)
		{
			return this.GetJson(query, (byte[])null, CancellationToken.None);
		}

		public virtual JsonResponse GetJson(string query, byte[] body)
		{
			return this.GetJson(query, body, CancellationToken.None);
		}

		/// <summary>
		/// Builds on GetRaw, so its blocking and retry rules apply. The body must decode as UTF-8
		/// and parse to a JSON object; a top-level array or any parse error sets Success to false
		/// with NonJsonResponse.
		/// </summary>
		public virtual JsonResponse GetJson(string query, byte[] body, CancellationToken ct)
		{
			var result = new JsonResponse(); 
			try
			{
				result.FromRawResponse(this.GetRaw(query, body, ct));
				if (result?.Success == true)
				{
					// Placeholder text is turned into a number so it parses as JSON. For example,
					// {"v":nan} becomes {"v":-99.9} and {"v":---} becomes {"v":-99.9}. Text
					// inside JSON strings is left as it is.
					string rawStr = ReplacePlaceholders(Encoding.UTF8.GetString(result.Data));
					result.Json = JObject.Parse(rawStr);
				}
			}
			catch(Exception ex)
			{
				string exMsg = ex.ToFullExceptionString();
				result.Success = false;
				result.Error = LDError.NonJsonResponse;
				result.ErrorMsg += Environment.NewLine + "Exception: " + exMsg;
			}

			return result;
		}

		public virtual Task<JsonResponse> GetJsonAsync(string query)
		{
			return this.GetJsonAsync(query, (byte[])null, CancellationToken.None);
		}

		public virtual Task<JsonResponse> GetJsonAsync(string query, byte[] body)
		{
			return this.GetJsonAsync(query, body, CancellationToken.None);
		}

		/// <summary>
		/// Async twin of GetJson with the same placeholder replacement and error handling.
		/// </summary>
		public virtual async Task<JsonResponse> GetJsonAsync(string query, byte[] body, CancellationToken ct)
		{
			var result = new JsonResponse();
			try
			{
				result.FromRawResponse(await this.GetRawAsync(query, body, ct).ConfigureAwait(false));
				if (result?.Success == true)
				{
					string rawStr = ReplacePlaceholders(Encoding.UTF8.GetString(result.Data));
					result.Json = JObject.Parse(rawStr);
				}
			}
			catch (Exception ex)
			{
				string exMsg = ex.ToFullExceptionString();
				result.Success = false;
				result.Error = LDError.NonJsonResponse;
				result.ErrorMsg += Environment.NewLine + "Exception: " + exMsg;
			}

			return result;
		}

		// A string literal is matched whole and kept, so only placeholders outside strings are replaced.
		private static string ReplacePlaceholders(string raw) =>
			Regex.Replace(raw, @"""(?:[^""\\]|\\.)*""|---|nan", m => m.Value[0] == '"' ? m.Value : "-99.9");

		/// <summary>
		/// Resolves the query against the current BaseUrl; while BaseUrl is blank, the query is
		/// returned unchanged.
		/// </summary>
		public virtual string AppendQuery(string query)
		{
			return this.AppendQuery(this.BaseUrl, query);
		}

		public virtual string AppendQuery(string url, string query)
		{
			string fullUrl = query; // In case both url and query are empty this returns query
			var join = string.Empty;
			if (!string.IsNullOrWhiteSpace(url))
			{
				if (!url.EndsWith("/"))
				{
					join = "/";
				}
				if (query.StartsWith("/"))
				{
					if (string.IsNullOrEmpty(join))
					{
						do
						{
							query = query.Substring(1);
						} while (query.StartsWith("/"));
					}
					else
					{
						join = string.Empty;
					}
				}

				fullUrl = url + join + query;
			}

			return fullUrl;
		}

		#region Initialization

		[JsonIgnore]
		[IgnoreDataMember]
		public virtual Task Initialization
		{
			get { return this._initialization; }
		}

		/// <summary>
		/// Awaits the constructor's initialization and resumes on the captured context.
		/// </summary>
		public virtual async Task WaitForInit()
		{
			await this.Initialization.ConfigureAwait(true);
		}

		#endregion

		#region Update

		public Task RefreshBaseUrl()
		{
			string portStr = ((string.Equals(this.Protocol, "https", StringComparison.OrdinalIgnoreCase) ? LDConstants.DefaultSecurePort : LDConstants.DefaultNonSecurePort) == this.Port)
				? string.Empty
				: $":{this.Port}";
			this.BaseUrl = this.Protocol + "://" + this.Host + portStr;
			if (null != this.Client)
			{
				try
				{
					var uri = new Uri(this.BaseUrl);
					// Assigns only when the address differs, since HttpClient refuses a new
					// BaseAddress once it has sent a request. That error and an invalid URI are
					// both caught, and BaseAddress stays as it was.
					if(this.Client.BaseAddress != uri)
					{
						this.Client.BaseAddress = uri;
					}
				}
				catch (Exception ex)
				{
					string exMsg = ex.ToFullExceptionString();
				}
			}
			return Task.CompletedTask;
		}

		/// <summary>
		/// Flipping the toggles makes both key pipelines recompute even though their inputs are
		/// unchanged.
		/// </summary>
		public Task RefreshAllKeys()
		{
			this.ModelKeyToggle = !this.ModelKeyToggle;
			this.ConnKeyToggle = !this.ConnKeyToggle;
			return Task.CompletedTask;
		}

		#endregion Update

		#endregion Methods

		#region Transformations

		public virtual JObject GetConnParamsAsJson()
		{
			return JObject.FromObject(this.GetConnParamsFromProperties());
		}

		/// <summary>
		/// Rebuilds the parameters from the current properties, so changes such as the Port
		/// adjusted in the constructor are included. daemonPath and daemonArgs are always empty,
		/// and timeOutMS is not taken from Timeout.
		/// </summary>
		public virtual ConnectionParams GetConnParamsFromProperties()
		{
			var connParams = new ConnectionParams
			{
				connectionType = this.ConnectionType,
				deviceType = this.DeviceType,
				meterType = this.MeterType,
				serialNumber = this.SerialNumber,
				firmwareVersion = this.FirmwareVersion,
				host = this.Host,
				port = this.Port,
				useSecure = this.UseSecureComm,
				useDefaultPort = this.UseDefaultPort,
				isSslCapable = this.IsSslCapable,
				isSslRequired = this.IsSslRequired,
				isAuthRequired = this.IsAuthRequired,
				security = this.Security,
				daemonPath = string.Empty,
				daemonArgs = string.Empty,
				id = this.Id,
				connectJsonObject = this.ConnectJsonObject
			};
			return connParams;
		}

		#endregion Transformations

		#region Object

		/// <summary>
		/// Computes the connection key directly when ConnKey has no value yet.
		/// </summary>
		public override string ToString()
		{
			return this.ConnKey ?? MeterKeyProvider.GetConnectionKey(this.MeterType, this.SerialNumber, this.ConnectionType);
		}

		#endregion Object

		#region IDisposable

		public virtual bool IsDisposed
		{ 
			get { return this._isDisposed; }
			set
			{
				this.RaiseAndSetIfChanged(ref this._isDisposed, value);
			}
		}

		/// <summary>
		/// Cleans up only once. The inner finally nulls the fields even if one Dispose throws, and
		/// base.Dispose is always called.
		/// </summary>
		protected override void Dispose(bool disposing)
		{
			try
			{
				if (!this._isDisposed)
				{
					if (disposing)
					{
						try
						{
							this._disposables?.Dispose();
							this._handler?.Dispose();
							this._client?.Dispose();
						}
						finally
						{
							this._disposables = null;
							this._handler = null;
							this._client = null;
						}
					}

					this.IsDisposed = true;
				}
			}
			finally
			{
				base.Dispose(disposing);
			}
		}

		#endregion IDisposable

		/// <summary>
		/// Forces SSL on port 443 whatever the ConnectionType. BaseUrl and the client's BaseAddress
		/// are not rebuilt here, so RefreshBaseUrl has to run before requests use the new protocol
		/// and port.
		/// </summary>
		public void SetToSecure(string protocol)
		{
			this.UseSecureComm = true;
			this.Security = Security.SSL;
			this.Protocol = protocol;
			this.Port = 443;

			this.RefreshHttpClient();
		}
	}
}
