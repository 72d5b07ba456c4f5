/*
 * Wraps one chart's data as a JSON object, using an empty JObject when the constructor gets null.
 */
using BrireTo.SDK.LorvaDex.Interface;
using Newtonsoft.Json.Linq;

namespace BrireTo.SDK.LorvaDex.MetaData {
    public class ChartInfo : IChartInfo
    {
        public JObject ChartData { get; set; }

        public ChartInfo(JObject newInfo)
        {
            ChartData = newInfo ?? new JObject();
        }
    }
}
