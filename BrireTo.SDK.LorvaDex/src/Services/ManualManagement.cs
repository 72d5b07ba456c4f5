/*
 * Resolves the file path of a manual from a versioned file index read through a data store. The
 * constructor gets the path provider and general log, creates a store for the index path,
 * subscribes to its Changed event and starts file monitoring. The first GetManualFileName call
 * parses the index and caches it. A Changed event drops the cache so the next call reads the file
 * again.
 */
using System.IO;
using System.Threading.Tasks;
using Newtonsoft.Json;
using System;
using BrireTo.SDK.LorvaDex.Core;
using BrireTo.SDK.LorvaDex.Extension;
using BrireTo.SDK.LorvaDex.Interface;
using BrireTo.SDK.LorvaDex.Utilities;

namespace BrireTo.SDK.LorvaDex.Services {
    public class ManualManagement {
        private readonly IPathProvider _pathProvider;
        private readonly BrireTo.SDK.LorvaDex.Utilities.ILogProvider _logProvider;
        private readonly BrireTo.SDK.LorvaDex.Utilities.ILogFile _log;
        private readonly IDataStore _dataStore;

        private VersionedFileIndex _index;

        public ManualManagement(IDataStoreProvider dataStoreProvider, BrireTo.SDK.LorvaDex.Utilities.ILogProvider logProvider) {
            _pathProvider = dataStoreProvider.GetPathProvider();
            _logProvider = logProvider;
            _log = logProvider.GetLog(LogType.GeneralLog);
            _dataStore = dataStoreProvider.CreateDataStore(_pathProvider.VersionedFileIndexPath());
            _dataStore.Changed += _dataStore_Changed;
            _dataStore.MonitorFile();
        }

        private Task _dataStore_Changed(IDataStore dataStore) {
            // Clearing the cache is all the handler does; re-reading waits for the next lookup.
            _index = null;
            return Task.CompletedTask;
        }

        public string GetManualFileName(ManualType manualType) {
            var path = "";
            try
            {
                if (_index == null)
                {
                    string jsonString = _dataStore.Read();
                    _index = JsonConvert.DeserializeObject<VersionedFileIndex>(jsonString);
                    // If the JSON gives no doc root, the provider's Docs path for an empty name is
                    // used instead.
                    _index.DocRoot = _index.DocRoot ?? _pathProvider.Docs("");
                }

                // An unknown manual type leaves the path empty. A rooted file name is returned as
                // is, and a relative one is combined with DocRoot.
                if (_index.Docs.TryGetValue(manualType, out var fileEntry)) {
                    path = Path.IsPathRooted(fileEntry.FileName) ? fileEntry.FileName : 
                        Path.Combine(_index.DocRoot, fileEntry.FileName);
                }
            }
            catch (Exception ex)
            {
                // Any failure while reading, parsing or resolving is logged and the empty path is
                // returned, so callers must treat an empty string as not found.
                _log.Write(LogLevel.Error, () =>
                    $"Error when getting manual path for {manualType}: {ex.ToFullExceptionString(int.MaxValue)}", LogOutputType.LogFile);
            }

            return path;
        }
    }
}
