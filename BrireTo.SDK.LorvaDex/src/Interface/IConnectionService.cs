/*
 * Tracks monitored meters and raises events when connections change, when meters are discovered or
 * resolved, and when duplicates are found. Entries are addressed by int id, with single and batch
 * Include and Exclude, moves between projects, hiding, nicknames and auto-download settings.
 * AddToMonitoring returns the id for a host and port. Pause and Listening are settable switches.
 */
using System;
using System.Collections.Generic;
using System.Threading.Tasks;
using BrireTo.SDK.LorvaDex.Core;
using BrireTo.SDK.LorvaDex.Utilities;

namespace BrireTo.SDK.LorvaDex.Interface
{
    public interface IConnectionService : IDisposable
    {
        event EventHandler<ConnectionAggregationEventArgs> ConnectionChange;
        event EventHandler<KnownMeterEntry> Resolved;
        event EventHandler<KnownMeterEntry> Discovered;
        event EventHandler<DuplicateResolutionEventArgs> DuplicateFound;

        bool Pause { get; set; }
        /// <summary>
        /// Defaults: port 80, security left unspecified (null), parent 0, not a fixed site and an
        /// empty nickname.
        /// </summary>
        Task<int> AddToMonitoring(string host, ushort port = 80, bool? secure = null, int parentId = 0, bool fixedSite = false, string nickname = "");
        Task QueryUdp();
        Task RefreshConnections();
        Task RefreshFileList(string key);
        Task Include(int id);
        Task Include(IEnumerable<int> ids);
        Task Exclude(int id);
        Task Exclude(IEnumerable<int> ids);
        void SerializeKnownMeters();
        IEnumerable<ILDConnection> GetActiveConnections();
        Task ChangeTcpSettings(int id, string host, ushort port, bool? secure, bool fixedSite = false);
        Task MoveItem(int id, int projectId, int targetId);
        Task Forget(int id);
        Task Hide(int id);
        Task Unhide(int id);
        Task SetNickname(int id, string nickname);
        Task G4Restarting();

        event EventHandler Disconnected;

        bool Listening { get; set; }
        Task SetAutoDownload(int id, DownloadEvent autoDownload, bool autoDelete);

        Task<bool> VerifyUserString(int id);

        Task ResetUsbDetection();
    }
}
