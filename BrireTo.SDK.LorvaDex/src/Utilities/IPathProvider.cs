/*
 * Declares the path lookups the SDK depends on: default application and file roots, plus methods
 * that build a path string for a given file name, filter or entry in named areas such as data,
 * docs, firmware, logs, setups and program data.
 */
using BrireTo.SDK.LorvaDex.Legacy;

namespace BrireTo.SDK.LorvaDex.Utilities
{
    public interface IPathProvider
    {
        string DefAppPath { get; }
        string DefFilesPath { get; }
        string VersionedFileIndexName { get; }
        string Data(string fileName);
        string Docs(string fileName = "");
        string Firmware(string filter = "");
        string GetCefCachePath();
        /// <summary>
        /// The settings, legacy prefs and legacy setups paths depend on meter type, which defaults
        /// to M831C when none is passed; isSys defaults to false.
        /// </summary>
        string GetSettingsPathByMeterType(
            MeterType meterType = MeterType.M831C, bool isSys = false);
        string Html(string fileName);
        string LegacyPrefs(string fileName, MeterType meterType = MeterType.M831C);
        string LegacySetups(string fileName, MeterType meterType = MeterType.M831C);
        string Logs(string fileName);
        string LogsRoot(string fileName);
        string Misc(string fileName);
        string ProgDataData(string fileName);
        string ProgDataMisc(string fileName = "");
        string ProgDataPath(string fileName);
        string ProgDataPcbRoot(string fileName);
        string Setups(string fileName);
        string ProgramFiles(string subEntry = "");
        string VersionedFileIndexPath();
        string OptionsFilePath();
    }
}
