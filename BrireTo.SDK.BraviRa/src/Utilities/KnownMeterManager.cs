/*
 * Keeps the list of known meters and applies every change to it, on top of the loading and lookups
 * of the base reader: adding, resolving, moving, hiding, excluding and forgetting entries. Most
 * changes edit the shared Items list, persist it with SerializeItems and then raise a matching
 * event for listeners. Exclusion lives in the inherited Excluded set and is separate from the
 * saved Hidden flag; ShouldReport checks refuse an entry when either applies. _tempIncluded
 * records entries that were kept visible only because auto download is on, so
 * ExcludeAllForAutoDownload can put them back into Excluded later.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using BrireTo.SDK.LorvaDex.Core;
using BrireTo.SDK.LorvaDex.Legacy;
using BrireTo.SDK.LorvaDex.Extension;
using BrireTo.SDK.LorvaDex.Utilities;
using BrireTo.SDK.LorvaDex.Interface;
using BrireTo.SDK.BraviRa.Interface;

using ReactiveUI;

namespace BrireTo.SDK.BraviRa.Utilities
{
    public class KnownMeterManager : KnownMeterReader
    {
        /// <summary>
        /// Ids kept out of Excluded only because auto download is on; filled by InitializeItems and
        /// IncludeAllForAutoDownload, emptied by ExcludeAllForAutoDownload.
        /// </summary>
        private readonly HashSet<int> _tempIncluded = new HashSet<int>();
        private bool _isDisposed;

        public event EventHandler<KnownMeterEntry> Hidden;
        public event EventHandler<KnownMeterEntry> Unhidden;
        public event EventHandler<KnownMeterEntry> Forgotten;
        public event EventHandler<KnownMeterEntry> Added;
        public event EventHandler<KnownMeterEntry> Changed;
        public event EventHandler<KnownMeterEntry> NicknameChanged;
        public event EventHandler<KnownMeterEntry> NeedUserFieldChecked;
        public event EventHandler<KnownMeterEntry> Discovered;
        public event EventHandler<KnownMeterEntry> Resolved;
        public event EventHandler<DuplicateResolutionEventArgs> DuplicateFound;

        public KnownMeterManager(IPersistenceManager persistenceManager, IDataStoreProvider dataStoreProvider, ILogProvider logProvider)
            : base(persistenceManager, dataStoreProvider, logProvider)
        {
        }

        /// <summary>
        /// After the base load, works out which entries start excluded from the saved panel setting
        /// and each project's expanded state.
        /// </summary>
        protected override void InitializeItems()
        {
            base.InitializeItems();

            // True when the saved MetersExpanded value is false; with nothing saved the default of
            // true makes this false, so meters with no project stay included.
            var expandMeters = false == PersistenceManager.Get<bool>("DevicePanel", "MetersExpanded", true);

            var projects = JsonHelpers.LoadJson<List<ProjectEntry>>(DataStoreProvider.Misc("projectList.json"));
            foreach (var entry in Items)
            {
                // Example: an entry in project 5, where project 5 is saved with IsExpanded false,
                // matches; so does an entry with ProjectId 0 when MetersExpanded is saved as
                // false. An entry whose nonzero project id is missing from the list does not match
                // and stays included.
                if (projects.Any(p => p.Id == entry.ProjectId && !p.IsExpanded) || (entry.ProjectId == 0 && expandMeters))
                {
                    // Auto-download meters go to _tempIncluded rather than Excluded, so they are
                    // still reported.
                    if (entry.AutoDownload.IsAutoDownloadOn(PersistenceManager))
                    {
                        // we have this meter on a collapsed project, or no project when no projects are expanded, but we have an auto download, temp include it
                        _tempIncluded.Add(entry.Id);
                    }
                    else
                    {
                        Excluded.Add(entry.Id);
                    }
                }
            }

            // resave if needed, we don't have a project list at that point
            if (HadParseIssue)
            {
                SerializeItems(false);
                HadParseIssue = false; // we saved the file, it's okay now...
            }
        }

        /// <summary>
        /// Imports the older meter lists into Items through MeterListConverter, using the broadcast
        /// addresses available at call time. The catalog must be processed before the auto-download
        /// migration, and the project list is written last, after the earlier steps have worked on
        /// kmlProjects.
        /// </summary>
        public void Convert()
        {
            var converter = new MeterListConverter(DataStoreProvider, LogProvider);
            var broadcastAddressList = NetworkStatusInfo.AvailableBroadcastAddressList;
            var kmlProjects = converter.ReadCurrentProjects(); // KML and projectList.js

            converter.ProcessTabHeaderList(broadcastAddressList, Items, kmlProjects);
            converter.ProcessHiddenMeterList(broadcastAddressList, Items, kmlProjects);
            converter.ProcessIpList(broadcastAddressList, Items);
            converter.ProcessDownloadedFiles();
            converter.ProcessMeterCatalog(Items);

            // auto download is only on the catalog items...
            converter.MigrateAutoDownloadConfigs(Items);

            // project list is not part of KML import, this will write the projectList.js file
            converter.WriteCurrentProjects(kmlProjects);
        }


        /// <summary>
        /// Unknown meters return true, so new meters are reported. A known entry is refused only
        /// when it is hidden or excluded and no unresolved entry is passed; when one is passed the
        /// result is true whatever the entry's state.
        /// </summary>
        public bool ShouldReportNonFixedSite(MeterType type, string serialNumber, KnownMeterEntry unresolved = null)
        {
            var include = true;

            var entry = GetNonFixedSite(type, serialNumber);
            if (null != entry)
            {
                // important to update so both the duplicate and the original are updated
                entry.UpdateLastSeen();

                if (unresolved == null)
                {
                    if (entry.Hidden || Excluded.Contains(entry.Id))
                    {
                        include = false;
                    }
                }
            }
            return include;
        }

        /// <summary>
        /// The opposite default to the non-fixed check: an unknown host and port return false.
        /// NeedUserFieldChecked fires for every matching entry, hidden or not, before visibility is
        /// decided.
        /// </summary>
        public bool ShouldReportFixedSite(string host, ushort port)
        {
            var include = false;

            var entry = GetFixedSite(host, port);
            if (null != entry)
            {
                NeedUserFieldChecked?.Invoke(this, entry);

                entry.UpdateLastSeen();
                if (entry.Hidden || Excluded.Contains(entry.Id))
                {
                    include = false;
                }
                else
                {
                    include = true;
                }
            }
            return include;
        }

        /// <summary>
        /// Moves an entry into project projId and places it just after targetId. A negative
        /// targetId leaves the index at 0, so the entry goes first. If targetId is not found, the
        /// loop stops at Count and the entry is appended.
        /// </summary>
        public void MoveItem(int id, int targetId, int projId)
        {
            var entry = Items.Where(d => d.Id == id).FirstOrDefault();
            if (null != entry)
            {
                lock (Items)
                {
                    var index = 0;
                    entry.ProjectId = projId;
                    Items.Remove(entry);
                    // Example: [A(1), B(2), C(3)], move 1 after 3. Removing A gives [B, C]; the
                    // loop stops at index 1 and the increment makes it 2, which equals Count, so A
                    // is appended: [B, C, A].
                    if (targetId >= 0)
                    {
                        // set index to the position of the meter with the targetId
                        for (index = 0; index < Items.Count && Items[index].Id != targetId; ++index) ;
                        // increment to go after that entry's position
                        ++index;
                    }
                    if (index >= Items.Count)
                    {
                        Items.Add(entry);
                    }
                    else
                    {
                        Items.Insert(index, entry);
                    }
                    SerializeItems(false);
                }
            }
        }

        /// <summary>
        /// Creates a TCP entry with the next free id, saves it and returns the id at once; Added
        /// comes later.
        /// </summary>
        public int MonitorItem(string host, ushort port, bool? secure, int parentId = 0, bool fixedSite = false, string nickname = null)
        {
            KnownMeterEntry entry;
            int result = 0;

            lock (Items)
            {
                entry = new KnownMeterEntry { Id = Items.GetNextId(), ActiveHost = host, ActivePort = port, ActiveSecure = secure, ProjectId = parentId, FixedSite = fixedSite, Nickname = nickname };

                Items.Add(entry);
                SerializeItems(false);

                // we're detecting broadcasts BEFORE the known entries are set and we know a detect happened that doesn't become a "live view"
                System.Threading.Tasks.Task.Run(async () =>
                {
                    // The delay means listeners get Added only after this method has returned. The
                    // handlers run on a thread-pool thread, outside the lock.
                    await System.Threading.Tasks.Task.Delay(1000);
                    Added?.Invoke(this, entry);
                });

                result = entry.Id;
            }

            return result;
        }

        /// <summary>
        /// Saves and raises Changed only when at least one of the four route fields differs; an
        /// unknown id is ignored.
        /// </summary>
        public void UpdateTcpItem(int id, string host, ushort port, bool? secure, bool fixedSite)
        {
            var entry = Items.Where(d => d.Id == id).FirstOrDefault();
            if (null != entry)
            {
                if (entry.ActiveHost != host || entry.ActivePort != port || entry.ActiveSecure != secure || entry.FixedSite != fixedSite)
                {
                    entry.ActiveHost = host;
                    entry.ActivePort = port;
                    entry.ActiveSecure = secure;
                    entry.FixedSite = fixedSite;

                    SerializeItems(false);
                    Changed?.Invoke(this, entry);
                }
            }
        }

        /// <summary>
        /// Works only on fixed-site entries. Returns true when type or serial changed and the list
        /// was saved; it raises no event.
        /// </summary>
        public bool UpdateFixedSite(int id, MeterType type, string sn)
        {
            var changed = false;

            var entry = Items.FirstOrDefault(d => d.Id == id);
            if (null != entry && entry.FixedSite)
            {
                if (entry.Type != type || entry.SerialNumber != sn)
                {
                    entry.Type = type;
                    entry.SerialNumber = sn;
                    SerializeItems(false);
                    changed = true;
                }
            }

            return changed;
        }

        /// <summary>
        /// The id leaves Excluded even when no entry has it, so an old exclusion does not linger.
        /// </summary>
        public void ForgetItem(int id)
        {
            KnownMeterEntry item;
            item = Items.Where(d => d.Id == id).FirstOrDefault();

            Excluded.Remove(id);
            if (null != item)
            {
                Items.Remove(item);
                SerializeItems(false);
                Forgotten?.Invoke(this, item);
            }
        }

        /// <summary>
        /// Session-only exclusion: the Hidden flag is left alone and nothing is saved, but
        /// listeners get the same Hidden event as with HideItem.
        /// </summary>
        public void Exclude(int id)
        {
            KnownMeterEntry item;
            item = Items.Where(d => d.Id == id).FirstOrDefault();

            if (null != item)
            {
                Excluded.Add(id);
                Hidden?.Invoke(this, item);
            }
        }

        /// <summary>
        /// Unlike Exclude, this sets the saved Hidden flag.
        /// </summary>
        public void HideItem(int id)
        {
            KnownMeterEntry item;
            item = Items.Where(d => d.Id == id).FirstOrDefault();

            if (null != item)
            {
                item.Hidden = true;
                SerializeItems(false);
                Hidden?.Invoke(this, item);
            }
        }

        /// <summary>
        /// Removes the exclusion and raises Unhidden on a pool thread; the returned task ends after
        /// the handlers have run. The Hidden flag is left as it is, so a hidden entry still fails
        /// the ShouldReport checks. An unknown id gives a completed task.
        /// </summary>
        public Task Include(int id)
        {
            var result = Task.CompletedTask;
            KnownMeterEntry entry = Items.Where(d => d.Id == id).FirstOrDefault();
            Excluded.Remove(id);
            if (null != entry)
            {
                result = DoUnhide(entry);
            }

            return result;
        }


        public Task IncludeAllForAutoDownload()
        {
            var result = new List<Task>();
            // Loops over a copy because Include removes ids from Excluded, and changing the set
            // while enumerating it would throw. Example: Excluded {4, 7} with auto download only
            // on 7 moves 7 into _tempIncluded and leaves 4 excluded.
            foreach (var entryId in Excluded.ToList())
            {
                var entry = GetEntry(entryId);
                if (entry != null && entry.AutoDownload.IsAutoDownloadOn(PersistenceManager))
                {
                    _tempIncluded.Add(entryId);
                    result.Add(Include(entryId));
                }
            }

            // With nothing to include, WhenAll on an empty list returns a task that has already
            // completed.
            return Task.WhenAll(result);
        }

        /// <summary>
        /// Turns each temporary inclusion back into an exclusion, raising Hidden for each one; ids
        /// whose entries have been forgotten are skipped by Exclude.
        /// </summary>
        public void ExcludeAllForAutoDownload()
        {
            // Exclude never touches _tempIncluded, so enumerating it here is fine; it is cleared
            // only after the loop.
            foreach (var entryId in _tempIncluded)
            {
                Exclude(entryId);
            }
            _tempIncluded.Clear();
        }


        /// <summary>
        /// Clears the saved Hidden flag, saving only when it was set, and raises Unhidden in either
        /// case. Excluded is left unchanged, so Include is needed as well to lift an exclusion.
        /// </summary>
        public Task UnhideItem(int id)
        {
            var result = Task.CompletedTask;
            KnownMeterEntry item;
            item = Items.Where(d => d.Id == id).FirstOrDefault();
            if (null != item)
            {
                if (item.Hidden)
                {
                    item.Hidden = false;
                    SerializeItems(false);
                }
                result = DoUnhide(item);
            }

            return result;
        }

        public void NicknameItem(int id, string nickname)
        {
            KnownMeterEntry item;
            item = Items.Where(d => d.Id == id).FirstOrDefault();
            if (null != item)
            {
                item.Nickname = nickname;

                // This is the only place here that passes true to SerializeItems.
                SerializeItems(true);

                // NicknameChanged is raised only for fixed sites; for other meters the new
                // nickname is saved without any event.
                if (item.FixedSite)
                {
                    NicknameChanged?.Invoke(this, item);
                }
            }
        }

        /// <summary>
        /// Saves the settings without raising an event and without touching Excluded or
        /// _tempIncluded.
        /// </summary>
        public void SetAutoDownload(int id, DownloadEvent autoDownload, bool autoDelete)
        {
            KnownMeterEntry item = Items.Where(d => d.Id == id).FirstOrDefault();
            if (null != item)
            {
                item.AutoDownload = autoDownload;
                item.DeleteStaleFiles = autoDelete;
                SerializeItems(false);
            }
        }

        /// <summary>
        /// A fixed site simply takes the new type and serial. A non-fixed entry is removed when
        /// another entry already has that identity; otherwise it takes the identity itself. In
        /// every case Resolved carries the original entry, even after its removal, and the passed
        /// id is returned rather than the duplicate's.
        /// </summary>
        public int Resolve(int id, MeterType type, string serialNumber)
        {
            var original = Items.FirstOrDefault(d => d.Id == id);

            if (null != original)
            {
                if (original.FixedSite)
                {
                    original.Type = type;
                    original.SerialNumber = serialNumber;
                }
                else
                {
                    var duplicate = Items.FirstOrDefault(d => d.Type == type && d.SerialNumber == serialNumber);
                    if (null != duplicate)
                    {
                        // we're renaming an active entry, remove the unresolved entry
                        Items.Remove(original);
                    }
                    else
                    {
                        original.Type = type;
                        original.SerialNumber = serialNumber;
                    }
                }

                original.UpdateLastSeen();
                SerializeItems(false);
                Resolved?.Invoke(this, original);
            }
            return id;
        }

        public void ResolveDuplicate(KnownMeterEntry original, KnownMeterEntry unresolved)
        {
            // An entry with Id -1 is left alone: nothing is removed, saved or raised.
            if (unresolved.Id != -1)
            {
                // temporary duplicate, remove from list...
                Items.Remove(unresolved);
                SerializeItems(false);
                DuplicateFound?.Invoke(this, new DuplicateResolutionEventArgs { OriginalID = original.Id, DuplicateID = unresolved.Id });
            }
        }

        /// <summary>
        /// Copies host, port and secure flag from the unresolved entry only when at least one
        /// differs; last-seen is updated only in that case. Returns the original's id.
        /// </summary>
        public int UpdateEntryStaticRoute(KnownMeterEntry original, KnownMeterEntry unresolved)
        {
            if (original.ActiveHost != unresolved.ActiveHost || original.ActivePort != unresolved.ActivePort || original.ActiveSecure != unresolved.ActiveSecure)
            {
                original.ActiveHost = unresolved.ActiveHost;
                original.ActivePort = unresolved.ActivePort;
                original.ActiveSecure = unresolved.ActiveSecure;
                original.UpdateLastSeen();
                SerializeItems(false);
            }
            return original.Id;
        }

        /// <summary>
        /// Either adds a new entry for this type and serial or moves the existing entry onto the
        /// new route. It saves and raises Discovered in both cases, even when nothing changed. A
        /// candidate entry with a fresh id is built each time and dropped when an entry already
        /// exists.
        /// </summary>
        public int AddResovled(MeterType type, string serialNumber, string host, ushort port, bool secure)
        {
            KnownMeterEntry entry = GetNonFixedSite(type, serialNumber);

            lock (Items)
            {
                var unresolved = new KnownMeterEntry { Id = Items.GetNextId(), Type = type, SerialNumber = serialNumber, ActiveHost = host, ActivePort = port, ActiveSecure = secure };
                if (entry == null)
                {
                    entry = unresolved;
                    entry.UpdateLastSeen();
                    Items.Add(entry);
                }
                else
                {
                    UpdateEntryStaticRoute(entry, unresolved);
                }
                SerializeItems(false);
                Discovered?.Invoke(this, entry);
            }

            return entry.Id;
        }

        /// <summary>
        /// Unlike AddResovled, this saves and raises Discovered only for a new entry. Last-seen is
        /// updated for new and existing entries, and the event fires inside the lock, before the
        /// save.
        /// </summary>
        public int AddDiscovered(MeterType type, string serialNumber)
        {
            var dirty = false;
            var entry = GetNonFixedSite(type, serialNumber);

            if (null == entry)
            {
                lock (Items)
                {
                    entry = new KnownMeterEntry { Id = Items.GetNextId(), Type = type, SerialNumber = serialNumber };
                    Items.Add(entry);
                    dirty = true;
                    Discovered?.Invoke(this, entry);
                }
            }
            entry.UpdateLastSeen();
            if (dirty == true)
            {
                SerializeItems(false);
            }
            return entry.Id;
        }

        /// <summary>
        /// Runs the Unhidden handlers on the thread pool so callers get a task they can await.
        /// </summary>
        private Task DoUnhide(KnownMeterEntry item)
        {
            return Task.Run(() =>
            {
                Unhidden?.Invoke(this, item);
            });
        }

        /// <summary>
        /// Builds an entry without adding it to Items. The given id is kept only when it is
        /// non-negative and already belongs to an entry; otherwise the next id is used. Example: id
        /// 12 with entry 12 present gives a new entry that shares id 12.
        /// </summary>
        public KnownMeterEntry CreateNonFixedEntry(MeterType type, string serial, int id = -1)
        {
            if (id < 0 || null == GetEntry(id))
            {
                id = Items.GetNextId();
            }
            return new KnownMeterEntry { Id = id, Type = type, SerialNumber = serial };
        }

        #region - IDisposable Support -
        /// <summary>
        /// The flag is set once, and the finally block passes every call, repeated ones included,
        /// on to base.Dispose.
        /// </summary>
        protected override void Dispose(bool disposing)
        {
            try
            {
                if (!_isDisposed)
                {
                    _isDisposed = true;
                }
            }
            finally
            {
                base.Dispose(disposing);
            }
        }
        #endregion
    }
}
