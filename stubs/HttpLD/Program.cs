// Stand-in for the per-meter daemon program "HttpLD.exe" (HLD) that BrireTo.SDK.BraviRa starts through
// StartProcess.LaunchLDDaemon (DaemonConnection, LocalMonitor), and for a network meter serving the
// same JSON API that Connection, TcpMonitor, ScheduleMonitor and DeviceInfoQueryService reach. It
// talks to no device: it answers the "/sdk?func=..." calls from its own in-memory state, built
// from its command line.
//
// Started as the daemon (what BrireTo.SDK.BraviRa passes):
//   HttpLD.exe -p <port> -d <deviceType int> -c <ConnType>;S<serial>M<model>;<timeout> -r <resources dir>
// or as a network meter:
//   HttpLD.exe -p <port> [-serial <sn>] [-model <model>]
// Options:
//   -p <port>        port on 127.0.0.1 (Host "localhost" is answered too); 0 or none = a free port.
//                    Once serving it prints "HttpLD listening on 127.0.0.1:<port>" on stdout.
//   -c <conn>        serial and model come from its "S<serial>M<model>" part when present.
//   -serial, -model  serial and model otherwise (defaults "0000" and "831C").
//   -fw <version>    firmware version reported (default "4.1.0").
//   -indicators <n>  the status "indicators" bits (default 0).
//   -r <dir>         resources folder, served zipped as resources.zip (else a zip of its status).
//   -idle <seconds>  exits after this long with no request (default 600; 0 = never).
//   -host <address>  another loopback address served too (e.g. 127.0.0.2, a "remote" meter).
// Probe mode: "HttpLD.exe inbootmode <serial> <meterType int>" exits 1 when the program's folder
// holds a file named "bootmode_<serial>" (that meter shows its boot loader), 0 when it does not,
// and 2 when the serial or the type is missing or the type is not a number.
// It exits by itself: after answering "closeDown", when its parent process goes away (its parent
// pid, read from /proc on Linux, changes or is 1), and after the idle time.
// Replies are JSON objects with "Result" ("Success" or "Error: <why>"), "ResultName" and
// "ResultCode" (0, or -4 for an unknown func and -5 for any other error). A session cookie
// "sessionid" is issued to a request that brings none; one that brings an unknown or ended session
// (Cookie or X-SessionId) gets an error reply together with a new cookie.

using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Reflection;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading;

[assembly: AssemblyVersion("4.1.2.0")]
[assembly: AssemblyFileVersion("4.1.2.0")]

namespace BrireTo.Stubs.HttpLD
{
    internal static class Program
    {
        private const int NoPage = -4, Failed = -5;
        private const string TimeTag = "DT02"; // the clock: tagid 1146368050, value "<seconds>,<microseconds>"
        private static readonly DateTime Epoch = new DateTime(1970, 1, 1, 0, 0, 0, DateTimeKind.Utc);
        private static readonly object Gate = new object();
        private static readonly HashSet<string> Sessions = new HashSet<string>();
        private static readonly Dictionary<string, string> Props = new Dictionary<string, string>();
        private static readonly Dictionary<string, List<JObject>> UserDb = new Dictionary<string, List<JObject>>(), AudDb = new Dictionary<string, List<JObject>>();
        private static string Serial = "0000", Model = "831C", Fw = "4.1.0", ResDir;
        private static int DeviceType, Latched;
        private static uint Indicators;
        private static TimeSpan ClockOffset = TimeSpan.Zero;
        private static DateTime LastRequest = DateTime.UtcNow;

        private static int Main(string[] args)
        {
            int parent = ParentPid();
            if (args.Length > 0 && args[0].ToLowerInvariant() == "inbootmode")
                return args.Length < 3 || !int.TryParse(args[2], out _) || args[1].Length == 0 ? 2
                    : File.Exists(Path.Combine(AppContext.BaseDirectory, "bootmode_" + Path.GetFileName(args[1]))) ? 1 : 0;

            var opt = new Dictionary<string, string>();
            for (int i = 0; i < args.Length; i++)
                if (args[i].StartsWith("-"))
                    opt[args[i].ToLowerInvariant()] = i + 1 < args.Length && !args[i + 1].StartsWith("-") ? args[++i] : "";
            string v;
            if (opt.TryGetValue("-serial", out v)) Serial = v;
            if (opt.TryGetValue("-model", out v)) Model = v;
            if (opt.TryGetValue("-c", out v))
            {
                var m = Regex.Match(v, @";S([^;M]*)M([^;]+)");
                if (m.Success) { Serial = m.Groups[1].Value; Model = m.Groups[2].Value; }
            }
            if (opt.TryGetValue("-fw", out v)) Fw = v;
            if (opt.TryGetValue("-indicators", out v)) Indicators = uint.Parse(v);
            if (opt.TryGetValue("-d", out v)) DeviceType = int.Parse(v);
            if (opt.TryGetValue("-r", out v) && v.Length > 0) ResDir = v;
            int port = opt.TryGetValue("-p", out v) ? int.Parse(v) : 0;
            int idle = opt.TryGetValue("-idle", out v) ? int.Parse(v) : 600;
            if (port == 0)
            {
                var probe = new TcpListener(IPAddress.Loopback, 0);
                probe.Start();
                port = ((IPEndPoint)probe.LocalEndpoint).Port;
                probe.Stop();
            }

            var listener = new HttpListener();
            listener.Prefixes.Add($"http://127.0.0.1:{port}/");
            listener.Prefixes.Add($"http://localhost:{port}/");
            if (opt.TryGetValue("-host", out v)) listener.Prefixes.Add($"http://{v}:{port}/");
            try { listener.Start(); }
            catch (Exception e) { Console.Error.WriteLine($"HttpLD cannot listen on {port}: {e.Message}"); return 3; }
            Console.WriteLine($"HttpLD listening on 127.0.0.1:{port}");

            new Thread(() =>
            {
                while (true)
                {
                    Thread.Sleep(500);
                    if (parent > 0 && (ParentPid() != parent || parent == 1)) Exit("parent process went away");
                    if (idle > 0 && (DateTime.UtcNow - LastRequest).TotalSeconds > idle) Exit("idle timeout");
                }
            }) { IsBackground = true }.Start();

            while (true)
            {
                var ctx = listener.GetContext();
                ThreadPool.QueueUserWorkItem(_ =>
                {
                    try { Serve(ctx); }
                    catch (Exception e) { Console.Error.WriteLine("HttpLD request failed: " + e.Message); }
                });
            }
        }

        private static void Exit(string why)
        {
            Console.WriteLine($"HttpLD exiting: {why}");
            Environment.Exit(0);
        }

        /// <summary>The parent pid from /proc (Linux); 0 where that cannot be read.</summary>
        private static int ParentPid()
        {
            try
            {
                string stat = File.ReadAllText("/proc/self/stat");
                return int.Parse(stat.Substring(stat.LastIndexOf(')') + 2).Split(' ')[1]);
            }
            catch { return 0; }
        }

        private static void Serve(HttpListenerContext ctx)
        {
            var req = ctx.Request;
            var res = ctx.Response;
            var q = req.QueryString;
            string func = (q["func"] ?? "").ToLowerInvariant();
            string path = req.Url.AbsolutePath.ToLowerInvariant();
            byte[] body;
            using (var ms = new MemoryStream()) { req.InputStream.CopyTo(ms); body = ms.ToArray(); }

            byte[] data = null;
            JObject reply;
            bool close = false;
            lock (Gate)
            {
                LastRequest = DateTime.UtcNow;
                string sid = req.Cookies["sessionid"]?.Value ?? req.Headers["X-SessionId"];
                bool known = sid != null && Sessions.Contains(sid);
                if (!known && func != "disconnect")
                {
                    string newSid = Guid.NewGuid().ToString("N");
                    Sessions.Add(newSid);
                    res.AppendHeader("Set-Cookie", $"sessionid={newSid}; Path=/");
                }
                try
                {
                    if (sid != null && !known && func != "closedown" && func != "disconnect")
                        reply = Error(Failed, "unknown session");
                    else if (path.EndsWith("/resources.zip") || func == "download")
                    {
                        string file = Path.GetFileName(q["filename"] ?? "resources.zip");
                        if (file == "resource.zip" || file == "resources.zip") { data = ResourcesZip(); reply = null; }
                        else if (ResDir != null && File.Exists(Path.Combine(ResDir, file))) { data = File.ReadAllBytes(Path.Combine(ResDir, file)); reply = null; }
                        else reply = Error(Failed, "no file " + file);
                    }
                    else if (!path.EndsWith("/sdk"))
                        reply = Error(NoPage, "no page " + path);
                    else
                        reply = Call(func, q, body, sid, ref close);
                }
                catch (Exception e)
                {
                    reply = Error(Failed, e.Message);
                }
            }

            if (reply != null)
            {
                data = Encoding.UTF8.GetBytes(reply.ToString(Formatting.None));
                res.ContentType = "application/json";
            }
            else
            {
                res.ContentType = "application/zip";
            }
            res.ContentLength64 = data.Length;
            res.OutputStream.Write(data, 0, data.Length);
            res.Close();
            if (close)
            {
                Thread.Sleep(100);
                Exit("closeDown");
            }
        }

        private static JObject Call(string func, System.Collections.Specialized.NameValueCollection q, byte[] body, string sid, ref bool close)
        {
            switch (func)
            {
                case "getstatusinfo":
                case "getpagestatus":
                    return Ok(new JObject { ["Status"] = Status() });
                case "getproperties":
                    string subset = (q["subset"] ?? "").ToLowerInvariant();
                    if (subset != "sys" && subset != "meas") return Error(Failed, "unknown subset " + subset);
                    var tz = TimeZoneInfo.Local.GetUtcOffset(DateTime.UtcNow);
                    var set = new JObject();
                    if (subset == "sys")
                    {
                        set["TAG_TIMEZONECORRECTION_HRS"] = (int)tz.TotalHours;
                        set["TAG_TIMEZONECORRECTION_MIN"] = tz.Minutes;
                        set["MODL"] = Model;
                    }
                    foreach (var p in Props.Where(p => p.Key.StartsWith("US") == (subset == "sys")))
                        set[p.Key] = p.Value;
                    return Ok(new JObject { [subset == "sys" ? "SysProperties" : "MeasProperties"] = set });
                case "getproperty":
                    {
                        string tag = Tag(q), key = $"{tag}[{q["index"] ?? "0"}]";
                        if (tag == "MODL") return Ok(new JObject { ["value"] = Model });
                        if (tag == TimeTag) return Ok(new JObject { ["value"] = MeterTime() });
                        if (Props.TryGetValue(key, out string value) || tag.StartsWith("US")) return Ok(new JObject { ["value"] = value ?? "" });
                        return Error(Failed, "unknown property " + key);
                    }
                case "setproperty":
                    {
                        string tag = Tag(q), key = $"{tag}[{q["index"] ?? "0"}]";
                        string value = q["value"] ?? Encoding.ASCII.GetString(body);
                        if (tag == "MODL") return Error(Failed, "MODL is read-only");
                        if (tag == TimeTag)
                        {
                            var parts = value.Split(',');
                            var target = Epoch.AddSeconds(long.Parse(parts[0])).AddTicks((parts.Length > 1 ? long.Parse(parts[1]) : 0) * 10);
                            ClockOffset = target - (DateTime.UtcNow + TimeZoneInfo.Local.GetUtcOffset(DateTime.UtcNow));
                        }
                        else
                            Props[key] = value;
                        return Ok(new JObject { ["value"] = tag == TimeTag ? MeterTime() : value });
                    }
                case "latchsettings":
                    if (q["data"] != "1") return Error(Failed, "nothing to latch");
                    Latched++;
                    return Ok(new JObject { ["latched"] = Latched, ["settingsChanged"] = q["marksettingschanged"] == "true" });
                case "disconnect":
                    bool ended = sid != null && Sessions.Remove(sid);
                    return ended ? Ok(new JObject()) : Error(Failed, "no session to end");
                case "closedown":
                    close = true;
                    return Ok(new JObject());
                case "userdbquery":
                    return Query(UserDb, JObject.Parse(Encoding.UTF8.GetString(body)));
                case "dbquery":
                    return Query(AudDb, JObject.Parse(Encoding.UTF8.GetString(body)));
                case "userdbquerybulk":
                    var items = new JArray(((JArray)JObject.Parse(Encoding.UTF8.GetString(body))["items"]).Select(i => Query(UserDb, (JObject)i)));
                    return Ok(new JObject { ["items"] = items });
                case "createuser":
                    return Query(UserDb, new JObject { ["qid"] = "cUsers", ["args"] = JObject.Parse(Encoding.UTF8.GetString(body)) });
                case "createusers":
                    var list = JObject.Parse(Encoding.UTF8.GetString(body)).Properties().Select(p => p.Value).OfType<JArray>().FirstOrDefault();
                    if (list == null) return Error(Failed, "no users given");
                    var made = new JArray(list.Select(u => Query(UserDb, new JObject { ["qid"] = "cUsers", ["args"] = u })));
                    return Ok(new JObject { ["items"] = made, ["count"] = made.Count(r => (int)r["ResultCode"] == 0) });
                default:
                    return Error(NoPage, "unknown func " + func);
            }
        }

        /// <summary>A property tag from "tag", or from "tagid" read as four ASCII characters (1146368050 = "DT02", the clock).</summary>
        private static string Tag(System.Collections.Specialized.NameValueCollection q)
        {
            if (q["tag"] != null) return q["tag"];
            uint id = uint.Parse(q["tagid"] ?? throw new ArgumentException("no tag or tagid"));
            return Encoding.ASCII.GetString(new[] { (byte)(id >> 24), (byte)(id >> 16), (byte)(id >> 8), (byte)id });
        }

        /// <summary>The meter's clock: local time of this machine, moved by the last time set.</summary>
        private static DateTime MeterNow() => DateTime.UtcNow + TimeZoneInfo.Local.GetUtcOffset(DateTime.UtcNow) + ClockOffset;

        private static string MeterTime()
        {
            long us = (MeterNow() - Epoch).Ticks / 10;
            return $"{us / 1000000},{us % 1000000}";
        }

        private static JObject Status()
        {
            long us = (MeterNow() - Epoch).Ticks / 10;
            var v = typeof(Program).Assembly.GetName().Version;
            string dir = ResDir != null && Directory.Exists(ResDir) ? ResDir : AppContext.BaseDirectory;
            var drive = new DriveInfo(Path.GetPathRoot(Path.GetFullPath(dir)));
            return new JObject
            {
                ["sSerialNumber"] = Serial, ["sModel"] = Model, ["fw_ver"] = Fw,
                ["sHldVersion"] = $"{v.Major}.{v.Minor}{v.Build}", ["nDeviceType"] = DeviceType,
                ["indicators"] = Indicators, ["INT_ET"] = 0, ["tv_sec"] = us / 1000000, ["tv_usec"] = us % 1000000,
                ["nErrorFlags"] = 0, ["nMode"] = 0, ["uiStatusFlags"] = Latched > 0 ? 1 : 0, ["uiRunFlags"] = 0,
                ["free_mem_kb"] = drive.AvailableFreeSpace / 1024, ["total_mem_kb"] = drive.TotalSize / 1024,
                ["file_count"] = ResDir != null && Directory.Exists(ResDir) ? Directory.GetFiles(ResDir, "*", SearchOption.AllDirectories).Length : 0
            };
        }

        /// <summary>The -r folder zipped, or, without one, a zip holding this meter's status.</summary>
        private static byte[] ResourcesZip()
        {
            using (var ms = new MemoryStream())
            {
                using (var zip = new ZipArchive(ms, ZipArchiveMode.Create, true))
                {
                    if (ResDir != null && Directory.Exists(ResDir))
                        foreach (var f in Directory.GetFiles(ResDir, "*", SearchOption.AllDirectories))
                            zip.CreateEntryFromFile(f, Path.GetRelativePath(ResDir, f).Replace('\\', '/'));
                    else
                        using (var w = new StreamWriter(zip.CreateEntry("status.json").Open()))
                            w.Write(Status().ToString());
                }
                return ms.ToArray();
            }
        }

        /// <summary>
        /// One user database query: "qid" is "c"|"r"|"u"|"d" + table, "ListUsers" or "GetCounts";
        /// "args" holds the row fields, "where" clauses "Field op value" joined by AND.
        /// </summary>
        private static JObject Query(Dictionary<string, List<JObject>> db, JObject body)
        {
            string qid = (string)body["qid"] ?? "";
            if (qid == "ListUsers") qid = "rUsers";
            if (qid == "GetCounts")
                return Ok(new JObject { ["counts"] = new JObject(db.Select(t => new JProperty(t.Key, t.Value.Count))) });
            if (qid.Length < 2 || "crud".IndexOf(qid[0]) < 0) return Error(Failed, "unknown qid " + qid);
            if (!db.TryGetValue(qid.Substring(1), out var rows)) db[qid.Substring(1)] = rows = new List<JObject>();
            var args = body["args"] as JObject;
            if ((qid[0] == 'c' || qid[0] == 'u') && args == null) return Error(Failed, "no args");
            if (qid[0] == 'c')
            {
                var row = (JObject)args.DeepClone();
                if (row["Id"] == null || row["Id"].Type == JTokenType.Null)
                    row["Id"] = rows.Count == 0 ? 1 : (long)rows.Max(r => Convert.ToDecimal(r["Id"], CultureInfo.InvariantCulture)) + 1;
                if (rows.Any(r => JToken.DeepEquals(r["Id"], row["Id"]) || r["Id"].ToString() == row["Id"].ToString()))
                    return Error(Failed, $"Id {row["Id"]} exists");
                rows.Add(row);
                return Ok(new JObject { ["Id"] = row["Id"] });
            }
            var match = Where((string)body["where"]);
            var hit = rows.Where(match).ToList();
            if (qid[0] == 'r') return Ok(new JObject { ["rows"] = new JArray(hit) });
            foreach (var r in hit)
                if (qid[0] == 'u') r.Merge(args);
                else rows.Remove(r);
            return Ok(new JObject { ["count"] = hit.Count });
        }

        private static Func<JObject, bool> Where(string where)
        {
            if (string.IsNullOrWhiteSpace(where)) return r => true;
            var tests = Regex.Split(where, @"\s+AND\s+", RegexOptions.IgnoreCase).Select(c =>
            {
                var m = Regex.Match(c, @"^\s*(\w+)\s*(==|!=|>=|<=|>|<|=)\s*([^=!<>\s].*?)\s*$");
                if (!m.Success) throw new ArgumentException("bad where clause: " + c);
                string field = m.Groups[1].Value, op = m.Groups[2].Value, want = m.Groups[3].Value.Trim('"', '\'');
                return (Func<JObject, bool>)(r =>
                {
                    if (r[field] == null) return false;
                    string have = r[field].Type == JTokenType.String ? (string)r[field] : r[field].ToString(Formatting.None);
                    int cmp = decimal.TryParse(have, NumberStyles.Float, CultureInfo.InvariantCulture, out var a) && decimal.TryParse(want, NumberStyles.Float, CultureInfo.InvariantCulture, out var b)
                        ? a.CompareTo(b) : string.CompareOrdinal(have, want);
                    return op == "==" || op == "=" ? cmp == 0 : op == "!=" ? cmp != 0 : op == ">" ? cmp > 0 : op == "<" ? cmp < 0 : op == ">=" ? cmp >= 0 : cmp <= 0;
                });
            }).ToList();
            return r => tests.All(t => t(r));
        }

        private static JObject Ok(JObject fields)
        {
            var o = new JObject { ["Result"] = "Success", ["ResultName"] = "Success", ["ResultCode"] = 0 };
            o.Merge(fields);
            return o;
        }

        private static JObject Error(int code, string why) =>
            new JObject { ["Result"] = "Error: " + why, ["ResultName"] = "Error", ["ResultCode"] = code };
    }
}
