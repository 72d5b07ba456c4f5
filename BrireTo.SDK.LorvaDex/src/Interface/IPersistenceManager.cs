using System;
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
        string KeyRootPath { get; }
        string KeyBasePath { get; }
        string KeyCurrPath { get; }
        T Get<T>(string subKey, string valName, T defVal = default);
        bool TryGet<T>(string subKey, string valName, out T result);
        JObject ToJson();
    }
}
