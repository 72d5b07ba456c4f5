using System.Collections.Generic;
using System.Linq;
using System.Net;
using BrireTo.SDK.LorvaDex.Core;
using BrireTo.SDK.LorvaDex.Extension;
using BrireTo.SDK.LorvaDex.Interface;
using BrireTo.SDK.LorvaDex.Legacy;
using BrireTo.SDK.LorvaDex.Utilities;

namespace BrireTo.SDK.BraviRa.Utilities
{
    /// <summary>
    /// Imports the older application's meter lists (JSON files in the old Misc folder) into the
    /// known meter list and the project list. A meter is matched on model and serial number, or
    /// on host and port when it has no serial; one that is not known yet is added. Addresses that
    /// are one of this machine's broadcast addresses were search targets, not meters, and are
    /// dropped.
    /// </summary>
    public class MeterListConverter
    {
        private readonly IDataStoreProvider _dataStoreProvider;
        private readonly ILogFile _log;
        // Catalog id -> known meter id, for the auto download settings kept by catalog id.
        private readonly Dictionary<int, int> _catalogIds = new Dictionary<int, int>();

        /// <summary>
        /// A tab of the older application: a project tab holds meters, a meter tab one meter.
        /// </summary>
        private class TabHeader
        {
            public TabType Type { get; set; }
            public string Name { get; set; }
            public List<MeterUniqueId> Meters { get; set; } = new List<MeterUniqueId>();
        }

        public MeterListConverter(IDataStoreProvider dataStoreProvider, ILogProvider logProvider)
        {
            _dataStoreProvider = dataStoreProvider;
            _log = logProvider.GetLog(LogType.General);
        }

        public List<ProjectEntry> ReadCurrentProjects()
        {
            return JsonHelpers.LoadJson<List<ProjectEntry>>(_dataStoreProvider.Misc("projectList.json"));
        }

        public void WriteCurrentProjects(List<ProjectEntry> projects)
        {
            JsonHelpers.SaveJson(_dataStoreProvider.Misc("projectList.json"), projects);
        }

        /// <summary>
        /// Project tabs become projects (joined by name with existing ones) holding their meters.
        /// </summary>
        public void ProcessTabHeaderList(IList<IPAddress> broadcastAddresses, List<KnownMeterEntry> items, List<ProjectEntry> projects)
        {
            foreach (var tab in JsonHelpers.LoadJson<List<TabHeader>>(_dataStoreProvider.OldMisc("TabHeaderList.json")))
            {
                int projectId = 0;
                if (tab.Type == TabType.Project)
                {
                    var project = projects.FirstOrDefault(p => p.Name == tab.Name);
                    if (project == null)
                    {
                        project = new ProjectEntry { Id = projects.GetNextId(), Name = tab.Name };
                        projects.Add(project);
                    }
                    projectId = project.Id;
                }
                foreach (var meter in tab.Meters ?? new List<MeterUniqueId>())
                {
                    var entry = Import(meter, broadcastAddresses, items);
                    if (entry != null && projectId != 0)
                    {
                        entry.ProjectId = projectId;
                    }
                }
            }
        }

        public void ProcessHiddenMeterList(IList<IPAddress> broadcastAddresses, List<KnownMeterEntry> items, List<ProjectEntry> projects)
        {
            foreach (var meter in JsonHelpers.LoadJson<List<MeterUniqueId>>(_dataStoreProvider.OldMisc("HiddenMeterList.json")))
            {
                var entry = Import(meter, broadcastAddresses, items);
                if (entry != null)
                {
                    entry.Hidden = true;
                }
            }
        }

        public void ProcessIpList(IList<IPAddress> broadcastAddresses, List<KnownMeterEntry> items)
        {
            foreach (var meter in JsonHelpers.LoadJson<List<MeterUniqueId>>(_dataStoreProvider.OldMisc("IpList.json")))
            {
                Import(meter, broadcastAddresses, items);
            }
        }

        /// <summary>
        /// The record of files already downloaded moves to the current folder unless one is there.
        /// </summary>
        public void ProcessDownloadedFiles()
        {
            var old = _dataStoreProvider.OldMisc("DownloadedFiles.json");
            var current = _dataStoreProvider.Misc("DownloadedFiles.json");
            if (old.Exists() && !current.Exists())
            {
                old.Move(current.FullPath);
                _log.Write(LogLevel.Info, $"MeterListConverter: moved {old.FullPath} to {current.FullPath}");
            }
        }

        /// <summary>
        /// The USB meters the older application had seen.
        /// </summary>
        public void ProcessMeterCatalog(List<KnownMeterEntry> items)
        {
            foreach (var device in JsonHelpers.LoadJson<List<UsbDevice>>(_dataStoreProvider.OldMisc("MeterCatalog.json")))
            {
                var meter = new MeterUniqueId(device.MeterType, device.SerialNumber, string.Empty, 0) { MeterName = device.MeterName };
                var entry = Import(meter, new List<IPAddress>(), items);
                if (entry != null)
                {
                    _catalogIds[device.CatalogID] = entry.Id;
                }
            }
        }

        /// <summary>
        /// Auto download settings, kept by catalog id, go to the catalog meters' entries.
        /// </summary>
        public void MigrateAutoDownloadConfigs(List<KnownMeterEntry> items)
        {
            var configs = JsonHelpers.LoadJson<Dictionary<int, DownloadEvent>>(_dataStoreProvider.OldMisc("AutoDownloadConfig.json"));
            foreach (var config in configs.Where(c => _catalogIds.ContainsKey(c.Key)))
            {
                var entry = items.FirstOrDefault(e => e.Id == _catalogIds[config.Key]);
                if (entry != null)
                {
                    entry.AutoDownload = config.Value;
                }
            }
        }

        /// <summary>
        /// The known entry for a legacy meter, added when there is none; null when it names
        /// neither a meter nor a usable address.
        /// </summary>
        private KnownMeterEntry Import(MeterUniqueId meter, IList<IPAddress> broadcastAddresses, List<KnownMeterEntry> items)
        {
            var host = meter.IpAddress;
            if (string.IsNullOrEmpty(host) || (IPAddress.TryParse(host, out var address) && broadcastAddresses.Contains(address)))
            {
                host = null;
            }
            bool hasSerial = !string.IsNullOrEmpty(meter.SerialNumber) && meter.Model > MeterType.Unknown;
            if (!hasSerial && host == null)
            {
                return null;
            }

            var entry = hasSerial
                ? items.FirstOrDefault(e => !e.FixedSite && e.Type == meter.Model && e.SerialNumber == meter.SerialNumber)
                : items.FirstOrDefault(e => e.ActiveHost == host && e.ActivePort == meter.Port);
            if (entry == null)
            {
                entry = hasSerial
                    ? new KnownMeterEntry { Id = items.GetNextId(), Type = meter.Model, SerialNumber = meter.SerialNumber }
                    : new KnownMeterEntry { Id = items.GetNextId(), Type = MeterType.MUnknown };
                items.Add(entry);
                _log.Write(LogLevel.Info, $"MeterListConverter: imported {meter.Model} {meter.SerialNumber} {host}");
            }
            if (host != null)
            {
                entry.ActiveHost = host;
                entry.ActivePort = meter.Port;
            }
            var nickname = meter.MeterName.StripInvalidCharsFromName();
            if (string.IsNullOrEmpty(entry.Nickname) && !string.IsNullOrEmpty(nickname))
            {
                entry.Nickname = nickname;
            }
            return entry;
        }
    }
}
