using System.Collections.Generic;
using System.IO;
using System.Linq;
using BrireTo.SDK.LorvaDex.Interface;
using BrireTo.SDK.LorvaDex.Legacy;

namespace BrireTo.SDK.LorvaDex.Utilities
{
    /// <summary>
    /// Hands out FileDataStores for the folders of a FilePathProvider; the locale files are the
    /// Strings_* files of the Html folder.
    /// </summary>
    public class FileDataStoreProvider : IDataStoreProvider
    {
        private readonly IPathProvider _paths;

        public FileDataStoreProvider(string root) : this(new FilePathProvider(root))
        { }

        public FileDataStoreProvider(IPathProvider paths)
        {
            _paths = paths;
        }

        public IPathProvider GetPathProvider() => _paths;
        public IDataStore Misc(string path) => CreateDataStore(_paths.Misc(path));
        public IDataStore Data(string path) => CreateDataStore(_paths.Data(path));
        public IDataStore ProgDataMisc(string path) => CreateDataStore(_paths.ProgDataMisc(path));
        public IDataStore OldMisc(string path) => CreateDataStore(_paths.ProgDataPcbRoot("Misc"), path);
        public string GetPathToSetups(string type) => _paths.Setups(type);
        public IDataStore Docs(string path) => CreateDataStore(_paths.Docs(path));
        public IDataStore VersionedFileIndexFile() => CreateDataStore(_paths.VersionedFileIndexPath());
        public IDataStore Firmware(string fileName) => CreateDataStore(_paths.Firmware(fileName));
        public IDataStore CreateDataStore(string path, string name) => CreateDataStore(Path.Combine(path, name));
        public IDataStore CreateDataStore(string fullName) => new FileDataStore(fullName);

        public IEnumerable<IDataStore> Locales() => Directory.Exists(_paths.Html(""))
            ? Directory.GetFiles(_paths.Html(""), "Strings_*").Select(CreateDataStore).ToList()
            : new List<IDataStore>();

        public Stream GetStream(string fullName, FileMode mode = FileMode.OpenOrCreate) => new FileStream(fullName, mode);
        public string GetString(string fullName) => CreateDataStore(fullName).Read();
        public string GetPathToLegacySetups(string type, MeterType meterType = MeterType.M831C) => _paths.LegacySetups(type, meterType);
        public IDataStore ProgDataPath(string path) => CreateDataStore(_paths.ProgDataPath(path));
        public IDataStore ProgDataPcbRoot(string path) => CreateDataStore(_paths.ProgDataPcbRoot(path));
        public bool Exists(string path) => File.Exists(path) || Directory.Exists(path);

        /// <summary>
        /// The first embedded resource, in any loaded assembly, whose name ends with name; null if none.
        /// </summary>
        public Stream GetResourceStream(string name) => System.AppDomain.CurrentDomain.GetAssemblies()
            .Where(a => !a.IsDynamic)
            .SelectMany(a => a.GetManifestResourceNames().Where(n => n.EndsWith(name)).Select(n => a.GetManifestResourceStream(n)))
            .FirstOrDefault();
    }
}
