using System;
using System.Net.Http;
using System.Threading;
using System.Threading.Tasks;
using BrireTo.SDK.LorvaDex.Interface;
using BrireTo.SDK.LorvaDex.Core;
using BrireTo.SDK.LorvaDex.Legacy;
using Newtonsoft.Json.Linq;

namespace BrireTo.SDK.LorvaDex.Utilities
{
    /// <summary>
    /// Everything needed to open a connection to a meter; a class, so a factory can fill in what
    /// it chose (such as the daemon port) for its caller.
    /// </summary>
    public class ConnectionParams
    {
        public ConnectionType connectionType;
        public DeviceType deviceType;
        public MeterType meterType;
        public string serialNumber;
        public string firmwareVersion;
        public string host;
        public ushort port;
        public bool useSecure;
        public bool useDefaultPort;
        public bool isSslCapable;
        public bool isSslRequired;
        public bool isAuthRequired;
        public Security security;
        public string daemonPath;
        public string daemonArgs;
        public int id;
        public int timeOutMS;
        public JObject connectJsonObject;
    }
}

namespace BrireTo.SDK.LorvaDex.Core
{
    /// <summary>
    /// A session cookie taken from a Set-Cookie header; ToString gives the "name=value" text of a
    /// Cookie header.
    /// </summary>
    public class LDCookie
    {
        public string Name { get; set; }
        public string Value { get; set; }

        public static LDCookie Parse(string setCookieHeader)
        {
            var pair = (setCookieHeader ?? "").Split(';')[0];
            var eq = pair.IndexOf('=');
            return eq < 0 ? new LDCookie { Name = pair.Trim(), Value = "" }
                          : new LDCookie { Name = pair.Substring(0, eq).Trim(), Value = pair.Substring(eq + 1).Trim() };
        }

        public override string ToString() => $"{Name}={Value}";
    }

    public delegate Task AsyncEventHandler<TEventArgs>(object sender, TEventArgs e);

    /// <summary>
    /// A failed request; a handler sets Retry (and may give a new token) to have it sent again.
    /// </summary>
    public class HandleRequestFailureEventArgs : EventArgs
    {
        public string Query { get; set; }
        public byte[] Payload { get; set; }
        public HttpResponseMessage Response { get; set; }
        public CancellationToken CancelationToken { get; set; }
        public bool Retry { get; set; }
    }

    /// <summary>
    /// The active route to meter Id changed from OldConnection to NewConnection (either may be null).
    /// </summary>
    public class ConnectionAggregationEventArgs : EventArgs
    {
        public int Id { get; set; }
        public ILDConnection NewConnection { get; set; }
        public ILDConnection OldConnection { get; set; }
    }

    public class DuplicateResolutionEventArgs : EventArgs
    {
        public int OriginalID { get; set; }
        public int DuplicateID { get; set; }
    }

    /// <summary>
    /// Progress of a long job: a message, a percentage, and count of total items done.
    /// </summary>
    public class ProgressEventArgs : EventArgs
    {
        public string Message { get; set; }
        public int Percent { get; }
        public int Count { get; }
        public int Total { get; }

        public ProgressEventArgs(string message, int percent, int count, int total)
        {
            Message = message;
            Percent = percent;
            Count = count;
            Total = total;
        }
    }

    /// <summary>
    /// Named command-line arguments that carry a value after them ("--name value").
    /// </summary>
    public enum NamedCommandLineArg
    {
        connsrvname,
        autosrvname,
        uploadretries,
        uploadblock
    }
}
