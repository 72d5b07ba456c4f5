/*
 * Resolves storage locations to IDataStore objects: misc, data, program-data, older misc, docs,
 * firmware, locale and versioned-index stores. It also returns setup folder paths, streams or
 * strings by full name, existence checks and embedded resource streams.
 */
using BrireTo.SDK.LorvaDex.Legacy;
using System.Collections.Generic;
using System.IO;
using BrireTo.SDK.LorvaDex.Utilities;

namespace BrireTo.SDK.LorvaDex.Interface
{
    public interface IDataStoreProvider
    {

        IPathProvider GetPathProvider();
        
        IDataStore Misc(string path);
        IDataStore Data(string path);

        IDataStore ProgDataMisc(string path);

        IDataStore OldMisc(string path);

        string GetPathToSetups(string type);

        IDataStore Docs(string path);
        

        IDataStore VersionedFileIndexFile();
        IDataStore Firmware(string fileName);

        /// <summary>
        /// One overload takes the path and the name separately, the other a single full name.
        /// </summary>
        IDataStore CreateDataStore(string path, string name);
        IDataStore CreateDataStore(string fullName);

        IEnumerable<IDataStore> Locales();

        Stream GetStream(string fullName, FileMode mode = FileMode.OpenOrCreate);
        string GetString(string fullName);
        /// <summary>
        /// meterType defaults to M831C when omitted.
        /// </summary>
        string GetPathToLegacySetups(string type, MeterType meterType = MeterType.M831C);

        IDataStore ProgDataPath(string path);
        IDataStore ProgDataPcbRoot(string path);
        bool Exists(string path);

        Stream GetResourceStream(string name);
    }
}
