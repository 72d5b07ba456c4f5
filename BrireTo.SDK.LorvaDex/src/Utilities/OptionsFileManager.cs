/*
 * Keeps application options as an in-memory JSON tree backed by a data store, and writes the whole
 * tree back after each change made through Set, SetPath or the delete methods. Keys are
 * slash-separated paths, and each segment is matched case-insensitively starting from the root
 * object. Each constructor ends by subscribing to the store's Changed event, so a change the store
 * reports reloads the tree through RefreshOptions. RefreshOptions then raises OptionsChanged with
 * flags for the folder settings that differ. Initialize falls back to an object that holds only a
 * Version entry when the file can't be read or parsed.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using GalaSoft.MvvmLight.Ioc;
using BrireTo.SDK.LorvaDex.Core;
using BrireTo.SDK.LorvaDex.Interface;
using Newtonsoft.Json.Linq;
using BrireTo.SDK.LorvaDex.Extension;

namespace BrireTo.SDK.LorvaDex.Utilities
{
	public class OptionsFileManager : IPersistenceManager, IDisposable
	{
		#region Member Variables
		private JObject _data;
		private IDataStore _dataStore;
		private object _lock = new object();
		private bool _refreshing;
		private static readonly Char[] s_separator = new char[] { '/' };
		private bool _disposedValue;
		private readonly ILdEnvironment _ldEnvironment;

		#endregion // Member Variables

		#region Events

		public event EventHandler<OptionChangeType> OptionsChanged;

		#endregion // Events
		#region Constructors
		[PreferredConstructor]
		public OptionsFileManager(IDataStoreProvider dataStoreProvider, ILdEnvironment ldEnvironment)
		{
            _ldEnvironment = ldEnvironment;
            Initialize(dataStoreProvider.ProgDataMisc("Options.json"));
		}

		public OptionsFileManager(IDataStore dataStore, ILdEnvironment ldEnvironment)
		{
            _ldEnvironment = ldEnvironment;
            Initialize(dataStore);
		}

		/// <summary>
		/// Copies another manager's key paths. An OptionsFileManager source gets a new store on the
		/// same file and a deep clone of its tree, with nothing written. Any other source is
		/// exported through ToJson into Options.json.
		/// </summary>
		public OptionsFileManager(IPersistenceManager other, IDataStoreProvider dataStoreProvider, ILdEnvironment ldEnvironment)
		{
			_ldEnvironment = ldEnvironment;
			KeyRootPath = other.KeyRootPath;
			KeyBasePath = other.KeyBasePath;
			KeyCurrPath = other.KeyCurrPath;

			if (other is OptionsFileManager optMgr)
			{
				_dataStore = dataStoreProvider.CreateDataStore(optMgr._dataStore.FullPath);
				_data = (JObject)optMgr._data.DeepClone();
			}
			else
			{
				_dataStore = dataStoreProvider.ProgDataMisc("Options.json");
				try
				{
					_data = other.ToJson();
					// Stamps the current build version over any Version value that came from the
					// source.
					_data["Version"] = ldEnvironment?.BuildConstants?.Version; // Add version
				}
				catch
				{
					_data = new JObject
					{
						["Version"] = ldEnvironment?.BuildConstants?.Version
					};
				}

				// Writes at once, so the file holds the imported options before monitoring starts.
				_dataStore.Write(_data.ToString());
			}

			SetupFileSystemWatcher();
		}
		#endregion // Constructors
		private void Initialize(IDataStore dataStore)
		{
			_dataStore = dataStore;

			try
			{
				// The read sits outside the inner try, so a read failure goes to the outer catch
				// and starts empty without creating a BadOptions.json copy.
				var d = _dataStore.Read(); // Need to do this so exception is caught

				try
				{
					_data = !string.IsNullOrEmpty(d) ? JObject.Parse(d) : new JObject
					{
						["Version"] = _ldEnvironment?.BuildConstants?.Version // Add version
					};
				}
				catch
				{
					// Only text that was read but failed to parse gets here. That text is copied
					// to BadOptions.json beside the options file, replacing any earlier copy. The
					// fresh tree is not written back at this point.
					try   // Move aside bogus options file and create new one
					{
						if (File.Exists(dataStore.FullPath))
						{
							File.WriteAllText(Path.Combine(Path.GetDirectoryName(dataStore.FullPath), 
                                "BadOptions.json"), d);
						}
					}
					catch
					{
						// Do nothing
					}

					_data = new JObject
					{
						["Version"] = _ldEnvironment?.BuildConstants?.Version // Add version
					};
				}
			}
			catch
			{
				// File not present - start with an empty option set
				_data = new JObject
				{
					["Version"] = _ldEnvironment?.BuildConstants?.Version // Add version
				};
			}

			SetupFileSystemWatcher();
		}

		/// <summary>
		/// Subscribes before starting the store's monitoring, so the first change it reports
		/// already reaches RefreshOptions.
		/// </summary>
		private void SetupFileSystemWatcher()
		{
			_dataStore.Changed +=_dataStore_Changed;

			_dataStore.MonitorFile();
		}

		private async Task _dataStore_Changed(IDataStore dataStore)
		{
			await RefreshOptions();
		}

		#region IPersitence Members

		public string OptionsFileVersion
        {
			get
			{
				try
				{
					// Reads the store on each call and returns "" when it is empty or the read
					// throws, even though the in-memory tree still has a version.
					return string.IsNullOrEmpty(_dataStore.Read()) ? "" : (string)_data?["Version"];
				}
				catch
				{
					// Do nothing - just return empty string
				}
                return "";
            }
		}

		public string KeyRootPath { get; set; }

		public string KeyBasePath { get; set; }

		public string KeyCurrPath { get; private set; }

		public bool InManufacturing
		{
			get
			{
				return _ldEnvironment.InManufacturing;
			}
		}

		/// <summary>
		/// The lock guards only the flag. A call made while a refresh is running returns at once
		/// instead of waiting for that refresh to finish.
		/// </summary>
		public async Task RefreshOptions()
		{
			bool doit = false;

			lock (_lock)
			{
				if (!_refreshing)
				{
					_refreshing = true;
					doit =true; // Don't want to execute async code while holding the lock
				}
			}

			if (doit)
			{
				await Task.Run(async () =>
				{
					int cnt = 0;
					await Task.Delay(500); // Delay to allow file to settle
					string data = "";

					// Tries up to 10 reads and parses back to back, with no delay between
					// attempts. If all 10 fail, the tree stays unchanged and no event is raised.
					while (string.IsNullOrEmpty(data) && cnt < 10)
					{
						try
						{
							data = _dataStore.Read();

							if (string.IsNullOrEmpty(data))
							{
								data = "{}";  // Give it and empty option set	
							}

							var tempData = JObject.Parse(data);

							OptionChangeType ot = OptionChangeType.General;

							// Compares before replacing _data, so Get still reads the old values.
							// For example, a ConfigFolder changing from "C:\A" to "C:\B" raises
							// General combined with ConfigFolder.
							if (Get("Options", "ConfigFolder", "") != ((string)tempData?["Options"]?["ConfigFolder"] ?? ""))
							{
								ot |= OptionChangeType.ConfigFolder;
							}

							if (Get("Options", "DownloadFolder", "") != ((string)tempData?["Options"]?["DownloadFolder"] ?? ""))
							{
								ot |= OptionChangeType.DataFolder;
							}

							_data = tempData;

							OptionsChanged?.Invoke(this, ot);
							LogFileStd.WriteLog("Options updated", LogType.GeneralLog, LogLevel.Info, LogOutputType.LogFile);
						}
						catch
						{
							cnt += 1; // File probably locked
							data = "";
							continue;
						}

						break; // Were able to parse sometime
					}

					// Clears the flag whether the refresh succeeded or not, so the next change can
					// trigger a refresh again.
					_refreshing = false;
				});
			}
		}

		public void DeleteAllSubkeys(string subKey, string altKeyBasePath = "")
		{
			var toRemove = GetKeyObject(subKey);

			// An empty subKey resolves to the root, which is never removed. A path that ends at a
			// plain value resolves to null, so nothing is deleted.
			if (toRemove != null && toRemove != _data)
			{
				RemoveElement(toRemove);
			}
		}

		public void DeleteSubkeyValue<K>(string subKey, K val) where K : Enum
		{
			DeleteSubkeyValue(subKey, val.ToString());
		}

		public void DeleteSubkeyValue(string subKey, string val)
		{
			var tempKey = GetKeyObject(subKey, false);

			if (tempKey != null && tempKey.TryGetValue(val, StringComparison.OrdinalIgnoreCase, out JToken toRemove))
			{
				// Only plain values are removed here; nested sections need DeleteAllSubkeys.
				if (toRemove.Type != JTokenType.Object)  // Want to remove the value
				{
					RemoveElement(toRemove);
				}
			}
		}

		/// <summary>
		/// Enum overloads use the enum member's name as the value name.
		/// </summary>
		public T Get<K, T>(string subKey, K valName, T defVal) where K : Enum
		{
			return Get(subKey, valName.ToString(), defVal);
		}

		/// <summary>
		/// defVal is returned both when the value is missing and when it can't be converted to T.
		/// </summary>
		public T Get<T>(string subKey, string valName, T defVal)
		{
			if (!TryGet(subKey, valName, out  T result))
			{
				result = defVal;
			}

			return result;
		}

		public List<string> GetListOfKeys(string subKey)
		{
			// Looks subKey up directly among the root's properties, without slash-path splitting
			// or case-insensitive matching. Returns null when the entry is absent or is not an
			// object.
			if (!(_data[subKey] is JObject jObject))
			{
				return null;
			}

			return jObject.Properties().Select(p => p.Name).ToList();
		}

		public string GetPath(string subKey, string valName, string defVal)
		{
			if (!TryGetPath(subKey, valName, out string result))
			{
				result = defVal;
			}

			return result;
		}

		public void SetPath(string subKey, string pathName, string path)
		{
            // Mapped drive letters are converted before storing, and TryGetPath converts them
            // again on read.
            path = _ldEnvironment.ConvertMappedDrivePaths(path);
            Set(subKey, pathName, path);
		}

		public void Set<K, T>(string subKey, K valName, T val) where K : Enum
		{
			Set(subKey, valName.ToString(), val);
		}

		public void Set<T>(string subKey, string valName, T val)
		{
			// Creates any missing sections along the path before setting the value.
			var keyObj = GetKeyObject(subKey, true);

			if (keyObj != null && val.Convert(out JToken newVal))
			{
				// Compares the string forms, so setting an unchanged value causes no file write.
				if (keyObj[valName]?.ToString() != newVal?.ToString())
				{
					keyObj[valName] = newVal;
					_dataStore.Write(_data.ToString());
				}
			}
		}

		public bool TryGet<K, T>(string subKey, K valName, out T result) where K : Enum
		{
			return TryGet(subKey, valName.ToString(), out result);
		}

		public bool TryGet<T>(string subKey, string valName, out T result)
		{
			bool ret = false;
			result = default(T);

			try
			{
				// Any exception while resolving or converting is swallowed, and the result is
				// false with default(T).
				JObject keyObj = GetKeyObject(subKey);

				// Try to get the valName; return if it's unsuccessful
				if (keyObj != null && keyObj.TryGetValue(valName, StringComparison.OrdinalIgnoreCase, out JToken val))
				{
					ret = ((JToken)val).Convert(out result);
				}	
			}
			catch(Exception e)
			{
				e.ToFullExceptionString();
			}

			return ret;
		}

        /// <summary>
        /// Walks the path one segment at a time. For example, "/Options//Paths/" splits to
        /// "Options" and "Paths". If a segment exists but isn't an object, the result becomes null
        /// and stays null, even when createChildren is true. A blank subKey returns the root.
        /// </summary>
        private JObject GetKeyObject(string subKey, bool createChildren = false)
        {
            JObject ret = _data;

            if (!string.IsNullOrWhiteSpace(subKey))
            {
                var keys = subKey.Split(s_separator, StringSplitOptions.RemoveEmptyEntries);

                for (int i = 0; i < keys.Length; i++)
                {
                    if (ret != null)
                    {
                        if (ret.TryGetValue(keys[i], StringComparison.OrdinalIgnoreCase, out JToken newRet))
                        {
                            ret = newRet as JObject;
                        }
                        else if (createChildren)
                        {
                            // The new section is added under the segment's spelling as given.
                            ret[keys[i]] = new JObject();
                            ret = ret[keys[i]] as JObject;
                        }
                        else
                        {
                            ret = null;
                        }
                    }
                }
            }

            return ret;
        }

        private void RemoveElement(JToken toRemove)
        {
            // A value's parent is its JProperty, and removing that property drops both the name
            // and the value; array items are removed directly.
            if (toRemove.Parent.Type == JTokenType.Property)
            {
                toRemove.Parent.Remove();
            }
            else
            {
                toRemove.Remove();
            }

            // Every removal rewrites the whole tree to the store.
            _dataStore.Write(_data.ToString());
        }

        #region IPersistenceManager Modified Members
        public bool TryGetPath(string subKey, string valName, out string result)
		{
			bool ret = false;
			result = null;

			try
			{
				if (TryGet(subKey, valName, out result))
				{
					result = _ldEnvironment.ConvertMappedDrivePaths(result);

					// A value that fails path validation is reported as missing, with a null
					// result.
					if (result.ValidateAsPath(true, true))
					{
						ret = true;
					}
					else
					{
						result = null;
					}
				}
			}
			catch (Exception e)
			{
				e.ToFullExceptionString();
			}

			return ret;
		}

		/// <summary>
		/// Reparsing the text gives callers an independent tree, so their edits don't reach this
		/// manager's data.
		/// </summary>
		public JObject ToJson()
		{
			return JObject.Parse(_data.ToString());
		}


		#endregion  // IPersistenceManager Modified Members

		#region IDisposable Support
		/// <summary>
		/// The store is released only on the explicit Dispose path, and only on the first call.
		/// </summary>
		protected virtual void Dispose(bool disposing)
		{
			if (!_disposedValue)
			{
				if (disposing)
				{
					_dataStore?.Dispose();
					_dataStore = null;
				}

				_disposedValue = true;
			}
		}

		public void Dispose()
		{
			Dispose(true);
			GC.SuppressFinalize(this);
		}
		#endregion // IDisposable Support
		#endregion // IPersitence Members
	}
}
