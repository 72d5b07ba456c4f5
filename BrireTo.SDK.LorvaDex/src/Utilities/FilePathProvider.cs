using System.IO;
using BrireTo.SDK.LorvaDex.Core;
using BrireTo.SDK.LorvaDex.Legacy;

namespace BrireTo.SDK.LorvaDex.Utilities
{
    /// <summary>
    /// All named folders under one root: Program (installed Html, Docs, Firmware), Files (the
    /// user's Data, Misc, Setups, Legacy) and ProgData (the shared root; its App folder holds Misc,
    /// Data, Logs and the CEF cache). LogFileStd writes into Logs from the moment this is made.
    /// </summary>
    public class FilePathProvider : IPathProvider
    {
        private readonly string _root;

        public FilePathProvider(string root)
        {
            _root = Path.GetFullPath(root);
            LogFileStd.Folder = Logs("");
        }

        public string DefAppPath => ProgramFiles();
        public string DefFilesPath => Path.Combine(_root, "Files");
        public string VersionedFileIndexName => "VersionedFileIndex.json";

        public string Data(string fileName) => Path.Combine(DefFilesPath, "Data", fileName);
        public string Docs(string fileName = "") => Path.Combine(ProgramFiles("Docs"), fileName);
        public string Firmware(string filter = "") => Path.Combine(ProgramFiles("Firmware"), filter);
        public string GetCefCachePath() => ProgDataPath("CefCache");

        public string GetSettingsPathByMeterType(MeterType meterType = MeterType.M831C, bool isSys = false) =>
            Path.Combine(Setups(meterType.ToString()), isSys ? "System" : "Measurement");

        public string Html(string fileName) => Path.Combine(ProgramFiles("Html"), fileName);
        public string LegacyPrefs(string fileName, MeterType meterType = MeterType.M831C) => Path.Combine(DefFilesPath, "Legacy", meterType.ToString(), "Prefs", fileName);
        public string LegacySetups(string fileName, MeterType meterType = MeterType.M831C) => Path.Combine(DefFilesPath, "Legacy", meterType.ToString(), "Setups", fileName);
        public string Logs(string fileName) => Path.Combine(ProgDataPath("Logs"), fileName);
        public string LogsRoot(string fileName) => Path.Combine(ProgDataPcbRoot("Logs"), fileName);
        public string Misc(string fileName) => Path.Combine(DefFilesPath, "Misc", fileName);
        public string ProgDataData(string fileName) => Path.Combine(ProgDataPath("Data"), fileName);
        public string ProgDataMisc(string fileName = "") => Path.Combine(ProgDataPath("Misc"), fileName);
        public string ProgDataPath(string fileName) => Path.Combine(ProgDataPcbRoot("App"), fileName);
        public string ProgDataPcbRoot(string fileName) => Path.Combine(_root, "ProgData", fileName);
        public string Setups(string fileName) => Path.Combine(DefFilesPath, "Setups", fileName);
        public string ProgramFiles(string subEntry = "") => Path.Combine(_root, "Program", subEntry);
        public string VersionedFileIndexPath() => ProgDataMisc(VersionedFileIndexName);
        public string OptionsFilePath() => ProgDataMisc("Options.json");
    }
}
