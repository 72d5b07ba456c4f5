/*
 * Declares a meter with a type, serial number, parent panel name and version string. Its two
 * GetJSON overloads return success as a bool and pass the result back through an out JObject; the
 * second overload also takes a byte body.
 */
using BrireTo.SDK.LorvaDex.Core;
using BrireTo.SDK.LorvaDex.Legacy;
using BrireTo.SDK.LorvaDex.Utilities;
using Newtonsoft.Json.Linq;

namespace BrireTo.SDK.LorvaDex.Interface
{
    public interface IMeter
    {
        MeterType MeterType { get; set; }
        string SerialNumber { get; set; }

        // Parent LDConnection DevicePanel
        string DevicePanelParent { get; set; }

        string HldVersion { get; set; }

        string ModelKey { get; }

        bool GetJSON(string command, string key, out JObject jsonObject);
        bool GetJSON(string command, byte[] body, string key, out JObject jsonObject);
    }
}
