/*
 * Display entry for a known meter: Id copies the entry's Id, or is -1 for a blank item, and Name
 * is built from the nickname, meter key and active host and port.
 */
using System;
using BrireTo.SDK.LorvaDex.Core;

namespace BrireTo.SDK.LorvaDex.Utilities
{
    public class MeterSelectionItem
    {
        public String Name { get; set; }
        public Int32 Id { get; set; }

        public MeterSelectionItem()
        {
            Id = -1;
        }

        public MeterSelectionItem(KnownMeterEntry entry)
        {
            Id = entry.Id;
            var port = String.IsNullOrEmpty(entry.ActiveHost) ? "" : String.Format(" - {0}:{1}", entry.ActiveHost, entry.ActivePort);

            if (entry.FixedSite)
            {
                // A fixed site with no nickname shows just "host:port", without the " - host:port"
                // suffix.
                Name = String.IsNullOrEmpty(entry.Nickname) ? String.Format("{0}:{1}", entry.ActiveHost, entry.ActivePort) : entry.Nickname + port;
            }
            else
            {
                var key = MeterKeyProvider.GetMeterKey(entry.Type, entry.SerialNumber);
                Name = String.IsNullOrEmpty(entry.Nickname) || key == entry.Nickname ? key + port : entry.Nickname + port;
            }
        }
    }
}
