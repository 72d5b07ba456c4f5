/*
 * Queries devices over HTTP at "<http|https>://<endpoint>/sdk?func=..." URLs, using one lazily
 * created HttpClient that every call on an instance shares. The status, property and time-setting
 * calls each retry in a do-while loop, and when every attempt fails they return an empty JObject
 * instead of throwing. Status and property reads can also keep a running average round-trip time
 * per endpoint in RoundTripMilliseconds. GetMeterType asks for the model tag first and falls back
 * to GetMeterStatus when that fails, while Disconnect starts its request without awaiting it.
 */
using BrireTo.SDK.LorvaDex.Core;
using BrireTo.SDK.LorvaDex.Legacy;
using BrireTo.SDK.LorvaDex.Utilities;
using BrireTo.SDK.BraviRa.Interface;
using Newtonsoft.Json.Linq;
using GalaSoft.MvvmLight.Ioc;
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Net.Http;
using System.Text;
using System.Threading.Tasks;
using BrireTo.SDK.LorvaDex.Interface;
using BrireTo.SDK.LorvaDex.Extension;

namespace BrireTo.SDK.BraviRa.Utilities
{
    public class DeviceInfoQueryService : IDeviceInfoQueryService
    {        
        /// <summary>
        /// Keyed by the endpoint string exactly as passed in, with values in milliseconds. It
        /// changes only when a caller passes calcRoundTripTime.
        /// </summary>
        public Dictionary<string, long> RoundTripMilliseconds { get; } = new Dictionary<string, long>();

        /// <summary>
        /// Static and shared by every instance; the static constructor sets it to console output
        /// before first use.
        /// </summary>
        private static LogType Logging { get; set; }

        static DeviceInfoQueryService()
        {
            Logging = LogType.Console;
        }

        private HttpClient _client = null;
        private HttpClient Client
        {
            get
            {
                // Built on first access, so an IHttpClientFactory must be registered in
                // SimpleIoc.Default before any request method runs. The 15 second timeout applies
                // to every request, and HttpClient reports a timeout as TaskCanceledException,
                // which the request methods catch.
                if (_client == null)
                {
                    var f = SimpleIoc.Default.GetInstance<IHttpClientFactory>();
                    _client = new HttpClient(f.GetHttpClientHandler())
                    {
                        Timeout = TimeSpan.FromSeconds(15)
                    };
                }

                return _client;
            }
        }

        /// <summary>
        /// Returns the request task without awaiting it, so the caller decides whether to wait and
        /// sees any HTTP failure. If building the request throws at once, the error is logged and
        /// null is returned instead of a task.
        /// </summary>
        public Task Disconnect(string endpoint, bool secure = false)
        {
            Task t = null;

            try
            {
                t = Client.GetAsync(
                    (secure ? "https" : "http")
                    + "://" + endpoint + "/sdk?func=disconnect");
            }
            catch (Exception e)
            {
                LogFileStd.WriteLog(e.Message, Logging, LogLevel.Info, LogOutputType.Automatic);
            }

            return t;
        }

        /// <summary>
        /// Returns the parsed page-status JSON from the endpoint, or an empty JObject if every
        /// attempt failed.
        /// </summary>
        public async Task<JObject> GetMeterStatus(
            string endpoint,
            bool secure = false,
            bool calcRoundTripTime = false
        )
        {
            JObject response = new JObject();

            bool success = false;
            // The post-decrement test at the bottom allows up to four attempts: after each failure
            // retry is tested as 3, 2, 1 and then 0, and the test against 0 ends the loop.
            int retry = 3;

            do
            {
                // Each attempt gets a fresh stopwatch, so a recorded time covers only the request
                // that succeeded, not earlier failures.
                var timer = Stopwatch.StartNew();

                try
                {
                    var request = Client.GetStringAsync((secure ? "https" : "http")
                                                        + "://" + endpoint + "/sdk?func=getpagestatus");

                    var content = await request;

                    if (calcRoundTripTime)
                    {
                        var roundTripTime = timer.ElapsedMilliseconds;

                        // if the meter already exists in the collection, average the time
                        // otherwise add key and value
                        if (RoundTripMilliseconds.TryGetValue(endpoint, out long value))
                        {
                            // The new sample and the stored value get equal weight, so older
                            // samples lose half their weight each time; e.g. a stored 100 ms and a
                            // new 51 ms give (100 + 51) / 2 = 75 with integer division.
                            var averageTime = (value + roundTripTime) / 2;
                            RoundTripMilliseconds[endpoint] = averageTime;
                        }
                        else
                        {
                            RoundTripMilliseconds.Add(endpoint, roundTripTime);
                        }
                    }

                    response = JObject.Parse(content);
                    // Set as soon as the body parses, so an error ResultCode below is only printed
                    // and does not start another attempt.
                    success = true;

                    Console.WriteLine($"TCP ping {endpoint} {timer.ElapsedMilliseconds}ms");

                    if ((int)response["ResultCode"] != 0)
                    {
                        Console.WriteLine("Error response from " + endpoint + ": " + content);
                    }
                }
                catch (HttpRequestException)
                {
                    // HttpClient reports connection failures as HttpRequestException. This handler
                    // and the two below only print a message and reset response to empty before
                    // the next attempt.
                    Console.WriteLine("Failed to send request to " + endpoint);
                    response = new JObject();
                }
                catch (TaskCanceledException)
                {
                    Console.WriteLine("Request to " + endpoint + " canceled");
                    response = new JObject();
                }
                catch (Exception e)
                {
                    Console.WriteLine(e.Message + e.StackTrace);

                    LogFileStd.WriteLog(e.Message, Logging, LogLevel.Info, LogOutputType.Automatic);

                    response = new JObject();
                }
                finally
                {
                    timer.Stop();
                }
            }
            while (retry-- > 0 && !success);

            return response;
        }

        /// <summary>
        /// Uses the same retry and round-trip logic as GetMeterStatus. It asks for the sys subset
        /// when type is PropertyType.Sys and the meas subset for any other value, and counts an
        /// attempt as successful once the body parses, whatever it contains.
        /// </summary>
        public async Task<JObject> GetProperties(
            string endpoint,
            bool secure = false,
            PropertyType type = PropertyType.Sys,
            bool calcRoundTripTime = false
        )
        {
            JObject response = new JObject();

            bool success = false;
            int retry = 3;

            do
            {
                var timer = Stopwatch.StartNew();

                try
                {
                    var request = Client.GetStringAsync((secure ? "https" : "http")
                                                        + "://" + endpoint + "/sdk?func=getproperties&subset="
                                                        + (type == PropertyType.Sys ? "sys" : "meas"));

                    var content = await request;

                    if (calcRoundTripTime)
                    {
                        var roundTripTime = timer.ElapsedMilliseconds;

                        // if the meter already exists in the collection, average the time
                        // otherwise add key and value
                        if (RoundTripMilliseconds.TryGetValue(endpoint, out long value))
                        {
                            var averageTime = (value + roundTripTime) / 2;
                            RoundTripMilliseconds[endpoint] = averageTime;
                        }
                        else
                        {
                            RoundTripMilliseconds.Add(endpoint, roundTripTime);
                        }
                    }

                    timer.Stop();

                    response = JObject.Parse(content);
                    success = true;

                    Console.WriteLine($"TCP ping {endpoint} {timer.ElapsedMilliseconds}ms");
                }
                catch (HttpRequestException)
                {
                    Console.WriteLine("Failed to send request to " + endpoint);
                    response = new JObject();
                }
                catch (TaskCanceledException)
                {
                    Console.WriteLine("Request to " + endpoint + " canceled");
                    response = new JObject();
                }
                catch (Exception e)
                {
                    Console.WriteLine(e.Message + e.StackTrace);

                    LogFileStd.WriteLog(e.Message, Logging, LogLevel.Info, LogOutputType.Automatic);

                    response = new JObject();
                }
                finally
                {
                    timer.Stop();
                }
            }
            while (retry-- > 0 && !success);

            return response;
        }

        /// <summary>
        /// Looks up the model in two steps. First it reads the value field of the MODL property; if
        /// that request or parse throws, it reads the sModel field inside the Status object
        /// returned by GetMeterStatus. Returns MeterType.Unknown when neither step yields a type.
        /// </summary>
        public async Task<MeterType> GetMeterType(
            string endpoint,
            bool secure = false
        )
        {
            MeterType type = MeterType.Unknown;

            try
            {
                try
                {
                    var response = await Client.GetByteArrayAsync(
                        (secure ? "https" : "http")
                        + "://" + endpoint + "/sdk?func=getproperty&type=string&tag=MODL"
                    );

                    var model = (string)JObject.Parse(Encoding.UTF8.GetString(response))["value"];
                    type = model.GetMeterTypeFromModel();
                }
                catch (Exception e)
                {
                    LogFileStd.WriteLog(e.Message, Logging, LogLevel.Info, LogOutputType.Automatic);

                    // GetMeterStatus catches its own errors and returns an empty JObject after
                    // failed attempts, so TryGetValue then finds no Status and type stays Unknown.
                    var status = await GetMeterStatus(endpoint, secure);

                    if (status.TryGetValue("Status", out JToken token))
                    {
                        if (token is JObject meterInfo)
                        {
                            var model = (string)meterInfo["sModel"];
                            type = model.GetMeterTypeFromModel();
                        }
                    }
                }
            }
            catch (Exception e)
            {
                // Catches anything the fallback path itself throws, such as converting the model
                // string.
                type = MeterType.Unknown;
                LogFileStd.WriteLog(e.Message, Logging, LogLevel.Info, LogOutputType.Automatic);
            }

            return type;
        }

        /// <summary>
        /// Sets the device clock from a millisecond count split into whole seconds and a remainder;
        /// e.g. 1500 gives seconds 1 and nanos (1500 % 1000) * 1000 = 500000, sent as
        /// value=1,500000. Unlike the reads, an attempt counts as successful only when ResultName
        /// is "Success", so a parsed error reply is retried, up to four attempts in all.
        /// </summary>
        public async Task<JObject> SetMeterTime(
            string endpoint,
            bool secure,
            long milliseconds
        )
        {
            JObject response = new JObject();

            bool success = false;
            int retry = 3;

            do
            {
                try
                {
                    var seconds = milliseconds / 1000;
                    var nanos = (milliseconds % 1000) * 1000;

                    var content = await Client.GetStringAsync(string.Format(
                        "{0}://{1}/sdk?func=setproperty&tagid={2}&type={3}&index=0&value={4},{5}",
                        secure ? "https" : "http",
                        endpoint,
                        1146368050,
                        8,
                        seconds,
                        nanos
                    ));

                    response = JObject.Parse(content);
                    success = (string)response["ResultName"] == "Success";
                }
                catch (HttpRequestException)
                {
                    Console.WriteLine("Failed to send request to " + endpoint);
                    response = new JObject();
                }
                catch (TaskCanceledException)
                {
                    Console.WriteLine("Request to " + endpoint + " canceled");
                    response = new JObject();
                }
                catch (Exception e)
                {
                    Console.WriteLine(e.Message + e.StackTrace);

                    LogFileStd.WriteLog(e.Message, Logging, LogLevel.Info, LogOutputType.Automatic);

                    response = new JObject();
                }
            }
            while (retry-- > 0 && !success);

            return response;
        }
    }
}
