using System;
using System.Collections.Generic;
using System.Net.Http;
using System.IO;
using System.Runtime.InteropServices;
using System.IO.Compression;
using System.Threading.Tasks;

using NeoSmart.AsyncLock;

using GalaSoft.MvvmLight.Ioc;

using BrireTo.SDK.LorvaDex.Extension;
using BrireTo.SDK.LorvaDex.Interface;
using BrireTo.SDK.BraviRa.Interface;
using BrireTo.SDK.LorvaDex.Legacy;
using BrireTo.SDK.LorvaDex.Core;

namespace BrireTo.SDK.BraviRa.Utilities
{
	public class RemoteResourceCache : IRemoteResourceCache
	{
		#region -- internal/private data ----------------------------------------------

		private static string _localVersion;

		// The location of all of the resources extracted from resources.zip,
		// except for legacy resources.
		private static string _resourceRoot;

		// Map of "type-version" keys to resource paths,
		// to avoid 'double download'
		private static Dictionary<string, Task<string>> _versionPathMap = new Dictionary<string, Task<string>>();

		// The minimum version of remote resources we are handling
		// correctly. Versions below this threshold must use legacy
		// resources.
		private static Dictionary<MeterType, string> _legacyThresholds = new Dictionary<MeterType, string>();

		// host_name<string> -> version<string>
		private static Dictionary<string, string> _versions = new Dictionary<string, string>();

		// host_name<string> -> type<MeterType>
		private static Dictionary<string, MeterType> _types = new Dictionary<string, MeterType>();

		// A lock used to protect legacy resources initialization.
		private static object _legacyMutex = new object();
		private static IStartProcess _startProcess;
		#endregion -- internal/private data ----------------------------------------------

		/// <summary>
		/// A value set here takes precedence; when none is set, the version is read from the start
		/// process on each access.
		/// </summary>
		public static string LocalVersion { get => _localVersion ?? _startProcess?.GetLocalHLDVersion() ?? StartProcess.Instance.GetLocalHLDVersion(); set => _localVersion = value; }
		public static string ResourceRoot { get => _resourceRoot ?? _startProcess?.ResolveHLDResourcePath() ?? StartProcess.Instance.ResolveHLDResourcePath(); set => _resourceRoot = value; }
		public static string ResourcePath { get; set; }

		static RemoteResourceCache()
		{
			// These are the per-version thresholds at which we switch from
			// the legacy resources to the new sdk-supplied resources. Once
			// the target software (AUD, LP, etc) is running a version which
			// is newer that the threshold then we begin using SDK resources
			// rather than legacy resources.
			_legacyThresholds.Add(MeterType.AUD, "2.40");
			_legacyThresholds.Add(MeterType.CAL, "2.40");
			_legacyThresholds.Add(MeterType.LP, "2.40");
			_legacyThresholds.Add(MeterType.HLDS, "4.10");
			_legacyThresholds.Add(MeterType.HLV, "0.00");
		}

		public RemoteResourceCache() : this(StartProcess.Instance)
		{
		}

		[PreferredConstructor]
		public RemoteResourceCache(IStartProcess startProcess)
		{
			// The instance sets shared static state, so the most recently constructed cache
			// decides which start process every caller uses.
			_startProcess = startProcess ?? StartProcess.Instance;
			LocalVersion = _startProcess.GetLocalHLDVersion();
			// On platforms other than Windows the root is set to empty, so resource paths become
			// relative.
			_resourceRoot = RuntimeInformation.IsOSPlatform(OSPlatform.Windows) ? StartProcess.Instance.ResolveHLDResourcePath() : "";
			ResourcePath = ResourceRoot;
		}

		public static Task<string> UnpackingLegacy
		{
			get
			{
				// Each read of this property starts a new unzip task; the lock inside UnzipLegacy
				// keeps these tasks from running together.
				return Task.Run<string>(() => UnzipLegacy());
			}
		}

		/// <summary>
		/// Set the remote version sent by the software on the other end
		/// of the connection.
		/// </summary>
		/// <param name="hostName">The Host Name reported by the remote app</param>
		/// <param name="type">The "type" reported by the remote app</param>

		public static void SetRemoteVersion(string hostName, MeterType type)
		{
			// With no reported version, the remote is assumed to run the local version.
			SetRemoteVersion(hostName, type, LocalVersion);
		}

		public static void SetRemoteVersion(string hostName, MeterType type, string version)
		{
			if (string.IsNullOrEmpty(version))
			{
				version = LocalVersion;
			}

			// A null or empty host name is ignored, so the maps never hold an empty key.
			if (!string.IsNullOrEmpty(hostName) && !string.IsNullOrEmpty(version))
			{
				uint[] raw = version.SplitVersionString();
				if (raw.Length > 2)
				{
					// Versions with three or more parts are folded to "major.minorphase", e.g.
					// "4.1.2" becomes "4.12", the same form as the thresholds.
					version = $"{raw[0]}.{raw[1]}{raw[2]}";
				}

				// Host names are stored lower-cased; lookups also lower-case them, so matching
				// ignores case.
				hostName = hostName.ToLower();
				if (_versions.ContainsKey(hostName))
				{
					_versions[hostName] = version;
					_types[hostName] = type;
				}
				else
				{
					_versions.Add(hostName, version);
					_types.Add(hostName, type);
				}
			}
		}

		/// <summary>
		/// Get the remote version sent by the software on the other end
		/// of the corresponding connection.
		/// </summary>
		/// <param name="hostName">The Host Name reported by the remote app</param>
		public static string GetRemoteVersion(string hostName)
		{
			// Returns null for an unknown host; a null hostName throws.
			_versions.TryGetValue(hostName.ToLower(), out string version);
			return version;
		}

		public static bool TryGetRemoteVersion(string hostName, out MeterType type, out string version)
		{
			bool hasVersion = _versions.TryGetValue(hostName.ToLower(), out version);
			bool hasType = _types.TryGetValue(hostName.ToLower(), out type);
			return (hasVersion && hasType);
		}

		public static string UnzipLegacy()
		{
			var resourcePath = Path.Combine(ResourceRoot, "legacy");

			// The lock ensures only one caller checks and extracts the legacy folder at a time.
			lock (_legacyMutex)
			{
				var exists = Directory.Exists(resourcePath);
				// An existing "legacy" folder is returned as is, even if an earlier extraction
				// left it incomplete.
				if (!exists)
				{
					try
					{
						var zipPath = resourcePath + ".zip";
						// With no legacy.zip present, the path of the missing "legacy" folder is
						// still returned.
						if (File.Exists(zipPath))
						{
							Directory.CreateDirectory(resourcePath);

							using (var fs = File.OpenRead(zipPath))
							{
								new ZipArchive(fs).ExtractToDirectory(resourcePath);
							}
						}
					}
					catch (Exception e)
					{
						var message = e.ToFullExceptionString();
						// A partly extracted folder is removed so the next call tries again, and
						// ResourceRoot is used meanwhile.
						RecursiveDelete(new DirectoryInfo(resourcePath));
						resourcePath = ResourceRoot;
					}
				}
			}
			return resourcePath;
		}

		private static void RecursiveDelete(DirectoryInfo dir)
		{
			if (dir.Exists)
			{
				var dirs = dir.GetDirectories();
				foreach (var subDir in dirs)
				{
					RecursiveDelete(subDir);
				}

				dir.Delete(true);
			}
		}

		private static bool TryAddVersionPath(string key, out Task<string> result, out TaskCompletionSource<string> tcs)
		{
			lock (_versionPathMap)
			{
				tcs = null;
				if (_versionPathMap.TryGetValue(key, out result))
				{
					return false;
				}

				tcs = new TaskCompletionSource<string>();
				result = tcs.Task;
				_versionPathMap.Add(key, result);
				return true;
			}
		}

		#region -- BrireTo.SDK.BraviRa.Interface.IRemoteResourceCache implementation ----

		string IRemoteResourceCache.LocalVersion { get => LocalVersion; set => LocalVersion = value; }
		string IRemoteResourceCache.ResourceRoot { get => ResourceRoot; set => ResourceRoot = value; }
		string IRemoteResourceCache.ResourcePath { get => ResourcePath; set => ResourcePath = value; }
		Task<string> IRemoteResourceCache.UnpackingLegacy => UnpackingLegacy;
		void IRemoteResourceCache.SetRemoteVersion(string hostName, MeterType type) => SetRemoteVersion(hostName, type);
		void IRemoteResourceCache.SetRemoteVersion(string hostName, MeterType type, string version) => SetRemoteVersion(hostName, type, version);
		string IRemoteResourceCache.GetRemoteVersion(string hostName) => GetRemoteVersion(hostName);
		bool IRemoteResourceCache.TryGetRemoteVersion(string hostName, out MeterType type, out string version) => TryGetRemoteVersion(hostName, out type, out version);
		string IRemoteResourceCache.UnzipLegacy() => UnzipLegacy();

		#endregion -- BrireTo.SDK.BraviRa.Interface.IRemoteResourceCache implementation ----

		public virtual async Task<Stream> GetResources(string baseAddr)
		{
			Stream stream = null;
			var factory = SimpleIoc.Default.GetInstance<IHttpClientFactory>();
			using (var client = new HttpClient(factory.GetHttpClientHandler()))
			{
				string token = "resources.zip";
				// A local instrument serves the zip through the sdk download function, while a
				// remote one serves "resources.zip" from the base address.
				if (baseAddr.Contains(LDConstants.IPv4Localhost) || baseAddr.Contains(LDConstants.LocalhostName))
				{
					token = $"/v2/sdk?func=download&type={(int)FileType.HLDZip}&filename=resource.zip";
				}

				client.BaseAddress = new Uri(baseAddr);
				// The stream is returned after the client is disposed, and the caller disposes the
				// stream.
				stream = await client.GetStreamAsync(token);
			}
			return stream;
		}

		/// <summary>
		/// Prepares the local cache, if needed.
		/// </summary>
		/// <param name="baseUrl"></param>
		/// <param name="type"></param>
		/// <param name="version"></param>
		/// <returns></returns>
		public virtual async Task<string> PrepResourceCacheIfNeeded(string baseUrl, MeterType type, string version)
		{
			// Cache key combines type and version, e.g. "HLDS-4.12", so every host on the same
			// type and version shares one preparation task.
			var key = $"{type}-{version}";
			// The task is registered before any awaiting, so a second caller with the same
			// key awaits this task and does not start another download.
			if (TryAddVersionPath(key, out Task<string> result, out TaskCompletionSource<string> tcs))
			{
				try
				{
					string legacyTag;
					if (!_legacyThresholds.TryGetValue(type, out legacyTag))
					{
						// default is first "zero" version
						legacyTag = "0.00";
					}

					string fullPath;
					// A version below the type's threshold uses legacy resources; with the "0.00"
					// default, no version can fall below.
					if (version.VersionGreaterOrEqualTo(legacyTag) == false)
					{
						// below legacy, use the special legacy app resources
						fullPath = UnzipLegacy();
					}
					else if (MeterType.HLDS == type && version.VersionGreaterOrEqualTo(LocalVersion) == false)
					{
						// MeterType.HLDS is the exceptional case since we have
						// multiple APK versions at the same app version, e.g. 
						// the p14 & R3 APKs.
						version.SplitVersionString(out uint major, out uint minor, out uint phase, out uint patch);
						var truncVersion = $"{major}.{minor}{phase}";
						fullPath = Path.Combine(ResourceRoot, truncVersion);
						// An existing folder is reused as is; only a missing one is downloaded and
						// extracted.
						if (!Directory.Exists(fullPath))
						{
							// the appversion exceptional case doesn't have to deal with
							// being in the default resource directory. The zip is extracted
							// beside the folder and moved in only when complete, as another
							// version may share the folder.
							var partPath = fullPath + "." + Guid.NewGuid().ToString("N");
							try
							{
								using (var stream = await GetResources(baseUrl))
								{
									new ZipArchive(stream).ExtractToDirectory(partPath);
								}
								Directory.Move(partPath, fullPath);
							}
							catch (Exception e)
							{
								var message = e.ToFullExceptionString();
								// oops, fallback to local resources to avoid failing
								RecursiveDelete(new DirectoryInfo(partPath));
								fullPath = ResourceRoot;
							}
						}
					}
					else
					{
						fullPath = ResourceRoot;
					}

					tcs.SetResult(fullPath);
				}
				catch (Exception e)
				{
					var message = e.ToFullExceptionString();
					// On failure the key stays in the map holding a canceled task, so later calls
					// with this key also get a canceled task.
					lock (_versionPathMap) _versionPathMap.TryGetValue(key, out result);
					tcs.SetCanceled();
				}
			}

			return await result;
		}
	}
}
