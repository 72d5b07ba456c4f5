/*
 * Keeps an in-memory list of known meter entries that mirrors a JSON file in the current
 * workspace's misc data store, and writes the list back when asked. The constructor resolves the
 * store, subscribes to its change event and parses the file. A workspace option change or a store
 * change reloads it. Parsing repairs truncated JSON, drops entries with bad nicknames or serials,
 * removes duplicates and shifts clashing ids. SerializeItems writes only when forced, after a
 * parse issue, or when the vital fields differ from the last parsed or written array. Dispose
 * unhooks events and forces a final save.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.RegularExpressions;
using Newtonsoft.Json;
using GalaSoft.MvvmLight.Ioc;
using BrireTo.SDK.LorvaDex.Core;
using BrireTo.SDK.LorvaDex.Extension;
using BrireTo.SDK.LorvaDex.Interface;
using BrireTo.SDK.LorvaDex.Legacy;
using BrireTo.SDK.LorvaDex.Utilities;
using BrireTo.SDK.BraviRa.Models;
using Newtonsoft.Json.Linq;

namespace BrireTo.SDK.BraviRa.Utilities
{
    public class KnownMeterReader : IDisposable
    {
        private bool _isDisposed = false;
        private IPersistenceManager _persistenceManager;
        private readonly ILogProvider _logProvider;
        private readonly ILogFile _log;
        private readonly IDataStoreProvider _dataStoreProvider;
        private readonly IPathProvider _pathProvider;
        /// <summary>
        /// Matches letters and digits only, and also the empty string: "AB12" passes, "AB-12"
        /// fails.
        /// </summary>
        private readonly Regex _serialNumberPattern = new Regex("^[a-zA-Z0-9]*$");
        /// <summary>
        /// Raw text last read or written, compared in InitializeItems to skip reparsing unchanged
        /// content.
        /// </summary>
        private string _meterListContent;
        /// <summary>
        /// Last parsed or written array, used as the baseline that SerializeItems compares against.
        /// </summary>
        private JArray _json;
        private IDataStore _dataSource;
        private List<KnownMeterEntry> _items;
        /// <summary>
        /// Ids listed here are left out of GetMonitoredEndpoints.
        /// </summary>
        private HashSet<int> _excluded = new HashSet<int>();
        /// <summary>
        /// Shared by Watcher_Changed and SerializeItems so a reload and a save never interleave.
        /// </summary>
        private readonly object _fileLock = new object();

        /// <summary>
        /// Only these keys are compared value by value in VitalsMatch, so a change to any other
        /// property alone does not trigger a write.
        /// </summary>
        private readonly string[] _keysThatMustMatch = new[]
        {
            nameof(KnownMeterEntry.Id),
            nameof(KnownMeterEntry.Nickname),
            nameof(KnownMeterEntry.Type),
            nameof(KnownMeterEntry.SerialNumber),
            nameof(KnownMeterEntry.ActiveHost),
            nameof(KnownMeterEntry.ActivePort),
            nameof(KnownMeterEntry.ActiveSecure),
            nameof(KnownMeterEntry.ProjectId),
            nameof(KnownMeterEntry.Hidden),
            nameof(KnownMeterEntry.FixedSite),
            nameof(KnownMeterEntry.AutoDownload),
            nameof(KnownMeterEntry.DeleteStaleFiles)
        };

        protected virtual void Dispose(bool disposing)
        {
            if (!_isDisposed)
            {
                if (disposing)
                {
                    if (_dataSource != null)
                    {
                        _dataSource.Changed -= Watcher_Changed;
                    }
                    if (_persistenceManager != null)
                    {
                        _persistenceManager.OptionsChanged -= PersistenceManager_OptionsChanged;
                        _persistenceManager = null;
                    }
                    // Forced, so the final in-memory list is written even when its vitals match
                    // the file.
                    SerializeItems(true);
                    Items.Clear();
                    Excluded.Clear();
                }
                _isDisposed = true;
            }
        }

        public void Dispose()
        {
            // Do not change this code. Put clean-up code in 'Dispose(bool disposing)' method
            Dispose(true);
        }

        /// <summary>
        /// True after the file was too short to parse or had to be repaired; it makes the next
        /// SerializeItems write even if nothing changed.
        /// </summary>
        public bool HadParseIssue { get; set; }

        /// <summary>
        /// The setter swaps the store without moving the Changed subscription or monitoring.
        /// </summary>
        public virtual IDataStore DataSource
        {
            get { return _dataSource; }
            set { _dataSource = value; }
        }

        /// <summary>
        /// Returns the live list, so callers' edits reach the file only through SerializeItems.
        /// </summary>
        public List<KnownMeterEntry> Items => _items;

        public HashSet<int> Excluded => _excluded;

        public IPathProvider PathProvider => _pathProvider;

        public IPersistenceManager PersistenceManager => _persistenceManager;

        public IDataStoreProvider DataStoreProvider => _dataStoreProvider;

        public ILogProvider LogProvider => _logProvider;

        /// <summary>
        /// Order matters: the log is needed by parsing, and the store must be resolved before
        /// InitializeItems reads it.
        /// </summary>
        [PreferredConstructor]
        public KnownMeterReader(IPersistenceManager persistenceManager, IDataStoreProvider dataStoreProvider, ILogProvider logProvider)
        {
            _persistenceManager = persistenceManager;
            _dataStoreProvider = dataStoreProvider;
            _logProvider = logProvider;
            _log = _logProvider.GetLog(LogType.API);
            _pathProvider = (IPathProvider) _dataStoreProvider.GetPathProvider();
            _persistenceManager.OptionsChanged += PersistenceManager_OptionsChanged;
            ResolveDataSource();
            InitializeItems();
        }

        /// <summary>
        /// Reloads one at a time and never while a save is under way, so the file read is the one
        /// last saved here unless another writer changed it, and a list just written here is not
        /// read back over later edits.
        /// </summary>
        private System.Threading.Tasks.Task Watcher_Changed(IDataStore store)
        {
            lock (_fileLock)
            {
                InitializeItems();
            }
            return System.Threading.Tasks.Task.CompletedTask;
        }

        private void PersistenceManager_OptionsChanged(object sender, OptionChangeType e)
        {
            if (e.HasFlag(OptionChangeType.Workspace))
            {
                ResolveDataSource();
                InitializeItems();
            }
        }

        protected void ResolveDataSource()
        {
            // Each workspace has its own store, looked up by this file name.
            _dataSource = _dataStoreProvider.Misc("knownmeterlist.json");
            _dataSource.Changed += Watcher_Changed;
            _dataSource.MonitorFile();
        }

        /// <summary>
        /// Used as a Where predicate, so it also rewrites the nickname in place. A null serial is
        /// checked as empty and therefore passes.
        /// </summary>
        private bool FixInvalidStrings(KnownMeterEntry entry)
        {
            if (!string.IsNullOrEmpty(entry.Nickname))
            {
                entry.Nickname = entry.Nickname.StripInvalidCharsFromName();
            }

            if (!entry.Nickname.IsNameValid())
            {
                return false;
            }

            return this._serialNumberPattern.IsMatch(entry.SerialNumber ?? "");
        }

        protected virtual void InitializeItems()
        {
            // Null when there is no store; if the cached text is also null, nothing is parsed.
            var content = _dataSource?.Read();

            // Do not parse if this has not changed since last time
            if (content != _meterListContent)
            {
                _meterListContent = content;

                try
                {
                    // Empty content leaves the previous list and HadParseIssue as they were.
                    if (!string.IsNullOrEmpty(_meterListContent))
                    {
                        HadParseIssue = false;
                        var (jArray, needsResave) = ParseList();
                        _json = jArray;
                        HadParseIssue = needsResave;
                        if (null != _json)
                        {
                            var list = _json.ToObject<List<KnownMeterEntry>>();
                            // Invalid entries are dropped before duplicates are removed by
                            // KnownMeterEntryComparer.
                            list = list.Where(FixInvalidStrings).Distinct(new KnownMeterEntryComparer()).ToList();
                            var usedIds = new HashSet<int>();
                            // Ids are made unique by counting up. For example, ids [3, 3, 4]
                            // become [3, 4, 5], because the second 3 moves to 4 and the 4 then
                            // moves to 5.
                            foreach (var d in list)
                            {
                                while (usedIds.Contains(d.Id))
                                {
                                    d.Id++;
                                }
                                usedIds.Add(d.Id);
                            }

                            // Replaced only after a successful parse; on an exception the previous
                            // list is kept.
                            _items = list;
                        }
                    }
                }
                catch (Exception e)
                {
                    // The cached text is already updated, so the same bad content is not parsed
                    // again until the file changes.
                    _log.Error(e);
                    e.ToFullExceptionString();
                }
            }

            if (null == _items)
            {
                _items = new List<KnownMeterEntry>();
            }
        }

        /// <summary>
        /// Content of one or two characters, such as "[]", is not parsed. It yields a null array,
        /// so the item list is left unchanged, and it is flagged for resave.
        /// </summary>
        private (JArray jArray, bool needResave) ParseList()
        {
            JArray jArray = null;
            bool needResave = false;

            try
            {
                if (!string.IsNullOrEmpty(_meterListContent))
                {
                    if (_meterListContent.Length > 2)
                    {

                        jArray = JArray.Parse(_meterListContent);
                    }
                    else
                    {
                        needResave = true;
                    }
                }
            }
            catch (JsonReaderException e)
            {
                // this is happening when we are losing power or taking too long to write changes to this file
                _log.Error(e);

                // Save what we have
                using (var dump = _dataStoreProvider.Misc($"knownmeterlist-{DateTime.Now:yy-MMM-dd-HH-mm-ss}.recovery"))
                {
                    dump.Write(_meterListContent);
                }

                // The repair depends on how the text ends. For `[{"Id":1},{"Id":2}` ending in "}",
                // "]" is appended. For `[{"Id":1},` ending in "},", the last character is replaced
                // by "]". For `[{"Id":1,` ending in ",", the last character is replaced by "}]".
                // Any other ending gets "}]". Text already ending in "]" is dropped.
                var tmp = _meterListContent.TrimEnd();
                if (tmp.EndsWith("]"))
                {
                    _meterListContent = null;
                }
                else if (tmp.EndsWith("}"))
                {
                    _meterListContent = _meterListContent + "]";
                }
                else if (tmp.EndsWith("},"))
                {
                    _meterListContent = _meterListContent.Remove(_meterListContent.Length - 1) + "]";
                }
                else if (tmp.EndsWith(","))
                {
                    _meterListContent = _meterListContent.Remove(_meterListContent.Length - 1) + "}]";
                }
                else
                {
                    _meterListContent = _meterListContent + "}]";
                }
                // Every repair leaves text ending in "]", so if it fails again the next round
                // clears it and returns null. That round also writes another recovery copy.
                jArray = ParseList().jArray;
                // Makes the repaired list be written back on the next SerializeItems.
                needResave = true;
            }

            return (jArray, needResave);
        }

        public virtual void SerializeItems(bool force = false)
        {
            lock (_fileLock)
            {
                // Taken inside the lock, so a save that waited never writes an older list over a
                // newer one.
                var newJson = JArray.FromObject(Items);
                // Writes when forced, when the vitals differ from the baseline, or when the last
                // load needed a resave.
                if (force || !VitalsMatch(newJson, _json) ||
                    HadParseIssue)
                {

                    _json = newJson;
                    // Caching the written text means the store's Changed reload sees identical
                    // content and skips reparsing.
                    _meterListContent = _json.ToString();
                    _dataSource?.Write(_meterListContent);
                }
            }
        }

        /// <summary>
        /// Compares position by position, so reordering entries counts as a change. Every element
        /// is cast to an object.
        /// </summary>
        private bool VitalsMatch(JArray a, JArray b)
        {
            if (a == null || b == null || a.Count != b.Count)
            {
                return false;
            }

            var retVal = true;
            // The loop stops at the first mismatching pair.
            for (var i = 0; i < a.Count && retVal; retVal &= VitalsMatch((JObject)a[i], (JObject)b[i]), i++)
            {
            }

            return retVal;
        }

        private bool VitalsMatch(JObject a, JObject b)
        {
            // Any difference in property count is a mismatch, even for keys outside the list.
            if (a == null || b == null || a.Count != b.Count)
            {
                return false;
            }

            try
            {
                foreach (var key in _keysThatMustMatch)
                {
                    if (a.ContainsKey(key) != b.ContainsKey(key))
                    {
                        return false;
                    }
                    if (a.ContainsKey(key) && !a[key].Equals(b[key]))
                    {
                        return false;
                    }
                }
            }
            catch (Exception e)
            {
                e.ToFullExceptionString();
            }

            return true;
        }

        // Gets meters and converts them to MonitoredEndpoints
        public List<EndpointEntry> GetMonitoredEndpoints()
        {
            // The setting defaults to false when it is missing or there is no persistence manager.
            var useSecureReg = _persistenceManager?.Get<bool>("Security", "UseSecureComm") ?? false;
            return _items.Where(i => !string.IsNullOrEmpty(i.ActiveHost) && !i.Hidden && !_excluded.Contains(i.Id))
                .Select(i => new EndpointEntry(i.ActiveHost, i.ActivePort, i.ActiveSecure ?? useSecureReg || i.ActivePort == LDConstants.DefaultSecurePort)).Distinct().ToList();
        }

        public IEnumerable<KnownMeterEntry> GetEntries()
        {
            return _items;
        }

        public KnownMeterEntry GetEntry(int id)
        {
            // Returns the first match; load keeps ids unique, but Add does not check them.
            return _items.Where(d => d.Id == id).FirstOrDefault();
        }

        public KnownMeterEntry GetNonFixedSite(MeterType type, string serialNumber)
        {

            // First the exact match
            var retVal = _items.Where(d => d.Type == type && d.SerialNumber == serialNumber && !d.FixedSite).FirstOrDefault();

            // And special case for modem vs meter type of FE.  
            // If FE with RP is registered and FE MRU pops, change type to modem
            if (null == retVal && type == MeterType.SixtyFourSeries)
            {
                // A SixtyFourSeries lookup that misses retries as GridStar; GridStar does not
                // recurse again.
                retVal = GetNonFixedSite(MeterType.GridStar, serialNumber);
            }

            return retVal;
        }


        public KnownMeterEntry CreateEntry(MeterType type, string serial, int id = -1)
        {
            // A negative or already used id is replaced by the next free one; GetEntry is not
            // called for negative ids.
            if (0 > id || null != GetEntry(id))
            {
                id = GetNextAvailableId();
            }

            return new KnownMeterEntry { Id = id, Type = type, SerialNumber = serial };
        }

        public int GetNextAvailableId(int first = 0)
        {
            var existingIds = _items.Select(item => item.Id).OrderBy(id => id);
            // The range holds max+2 numbers starting at first, so it always includes a number
            // above the highest id. With ids {0,1,3}, last is 5, the range is 0..4, and 2 is
            // returned. An empty list gives range 0..1 and returns 0.
            var last = existingIds.LastOrDefault() + 2;
            return Enumerable.Range(first, last).Except(existingIds).FirstOrDefault();
        }

        public KnownMeterEntry GetFixedSite(string host, ushort port)
        {
            return _items.Where(d => d.ActiveHost == host && d.ActivePort == port && d.FixedSite).FirstOrDefault();
        }

        public KnownMeterEntry GetUnresolvedNonFixedSite(string host, ushort port)
        {
            // Same host and port lookup as GetFixedSite, but limited to unresolved entries that
            // are not fixed sites.
            return _items.Where(d => d.ActiveHost == host && d.ActivePort == port && d.IsUnresolved() && !d.FixedSite).FirstOrDefault();
        }

        public KnownMeterEntry GetUnresolvedFixedSite(string host, ushort port)
        {
            return _items.Where(d => d.ActiveHost == host && d.ActivePort == port && d.IsUnresolved() && d.FixedSite).FirstOrDefault();
        }

        /// <summary>
        /// Not checked for duplicate ids or entries, and not saved until SerializeItems is called.
        /// </summary>
        public void Add(KnownMeterEntry entry)
        {
            _items.Add(entry);
        }

        /// <summary>
        /// Removes the first entry that Equals the given one and reports whether any was found.
        /// </summary>
        public bool Remove(KnownMeterEntry entry)
        {
            return _items.Remove(entry);
        }
    }
}
