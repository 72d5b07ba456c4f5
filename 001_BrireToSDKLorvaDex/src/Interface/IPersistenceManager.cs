using System;
using System.Collections.Generic;
using System.Threading.Tasks;
using BrireTo.SDK.LorvaDex.Core;
using Newtonsoft.Json.Linq;

namespace BrireTo.SDK.LorvaDex.Interface
{
    /// <summary>
    /// Options kept under "subKey/name" paths and persisted by the implementation.
    /// </summary>
    public interface IPersistenceManager
    {
        event EventHandler<OptionChangeType> OptionsChanged;
        string OptionsFileVersion { get; }
        string KeyRootPath { get; set; }
        string KeyBasePath { get; set; }
        string KeyCurrPath { get; }
        bool InManufacturing { get; }
        Task RefreshOptions();
        void DeleteAllSubkeys(string subKey, string altKeyBasePath = "");
        void DeleteSubkeyValue<K>(string subKey, K val) where K : Enum;
        void DeleteSubkeyValue(string subKey, string val);
        T Get<K, T>(string subKey, K valName, T defVal) where K : Enum;
        T Get<T>(string subKey, string valName, T defVal = default);
        List<string> GetListOfKeys(string subKey);
        string GetPath(string subKey, string valName, string defVal);
        void SetPath(string subKey, string pathName, string path);
        void Set<K, T>(string subKey, K valName, T val) where K : Enum;
        void Set<T>(string subKey, string valName, T val);
        bool TryGet<K, T>(string subKey, K valName, out T result) where K : Enum;
        bool TryGet<T>(string subKey, string valName, out T result);
        bool TryGetPath(string subKey, string valName, out string result);
        JObject ToJson();
    }
}
