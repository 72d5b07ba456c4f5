using System.Collections.Generic;
using System.Threading.Tasks;
using BrireTo.SDK.LorvaDex.Legacy;
using Newtonsoft.Json.Linq;

namespace BrireTo.SDK.BraviRa.Interface
{
    /// <summary>
    /// Defines the interface for querying a meter's device information.
    /// </summary>
    public interface IDeviceInfoQueryService 
    {
        /// <summary>
        /// Gets round trip time from last meter query. 
        /// </summary>
        Dictionary<string, long> RoundTripMilliseconds { get; }

        /// <summary>
        /// Gets the meter status.
        /// </summary>
        /// <param name="endpoint">Endpoint of the meter.</param>
        /// <param name="secure">Specifies whether or not the meter is secure.</param>
        /// <param name="calcRoundTripTime">Option to calculate the round trip network time when retrieving meter status.</param>
        /// <returns>The <see cref="JObject" /> json representation of the meter status.</returns>
        Task<JObject> GetMeterStatus(string endpoint, bool secure, bool calcRoundTripTime = false);

        /// <summary>
        /// Gets the device properties.
        /// </summary>
        /// <param name="endpoint"></param>
        /// <param name="secure"></param>
        /// <param name="type"></param>
        /// <param name="calcRoundTripTime">Option to calculate the round trip network time when retrieving meter status.</param>
        /// <returns>The <see cref="JObject" /> json representation of the device information.</returns>
        Task<JObject> GetProperties(string endpoint, bool secure, PropertyType type, bool calcRoundTripTime = false);

        /// <summary>
        /// Gets the <see cref="MeterType" /> information of the specified meter.
        /// </summary>
        /// <param name="endpoint">Endpoint of the meter</param>
        /// <param name="secure">Specifies whether or not the meter is secure.</param>
        /// <returns>The <see cref="JObject" /> json representation of the meter's type.</returns>
        Task<MeterType> GetMeterType(string endpoint, bool secure);

        /// <summary>
        /// Sets the meter's time
        /// </summary>
        /// <param name="endpoint">Endpoint of the meter</param>
        /// <param name="secure">Specifies whether or not the meter is secure.</param>
        /// <param name="milliseconds">Milliseconds since epoch</param>
        /// <returns>The response to the set time request.</returns>
        Task<JObject> SetMeterTime(string endpoint, bool secure, long milliseconds);

        /// <summary>
        /// Disconnects the specified instrument interface
        /// </summary>
        /// <param name="endpoint">Endpoint of the instrument</param>
        /// <param name="secure">Specifies whether or not the instrument is secure.</param>
        /// <returns></returns>
        Task Disconnect(string endpoint, bool secure);
    }
}
