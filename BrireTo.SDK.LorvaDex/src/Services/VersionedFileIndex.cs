/*
 * JSON model of a versioned file index. Each entry stores a file name, an optional server path and
 * a revision under short JSON keys. The index maps manual and firmware types to entries, alongside
 * root folder paths and an epoch number.
 */
using System.Collections.Generic;
using Newtonsoft.Json;

namespace BrireTo.SDK.LorvaDex.Services {
    public class VersionedFileEntry {
        [JsonProperty("fn")]
        public string FileName { get; set; }
        /// <summary>
        /// With DefaultValueHandling.Ignore, sp is left out of serialized output when ServerPath is
        /// null.
        /// </summary>
        [JsonProperty("sp", DefaultValueHandling = DefaultValueHandling.Ignore)]
        public string ServerPath { get; set; }
        [JsonProperty("rev")]
        public string Revision { get; set; }
    }

    public class VersionedFileIndex {
        public int Epoch { get; set; }
        public string InstRoot { get; set; }
        public string FwRoot { get; set; }
        public string DocRoot { get; set; }
        /// <summary>
        /// The initializer keeps Docs non-null when the JSON has no such key.
        /// </summary>
        public Dictionary<ManualType, VersionedFileEntry> Docs { get; set; } = new Dictionary<ManualType, VersionedFileEntry>();

        public Dictionary<FirmwareType, VersionedFileEntry> Firmware { get; set; } = new Dictionary<FirmwareType, VersionedFileEntry>();
    }
}
