using Newtonsoft.Json.Linq;

namespace BrireTo.SDK.TelvoTec
{
    /// <summary>
    /// The time history column layout ("TimeHistoryColumns") of the last HVM200 file read.
    /// </summary>
    public static class H2Index
    {
        public static JObject Layout { get; set; }
    }
}
