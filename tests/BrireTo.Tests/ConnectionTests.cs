/*
 * Exercises the SDK's HTTP connection layer against a real HttpLD process on loopback. The
 * HttpLDMeter fixture starts one process per test class, reads the port the process prints on its
 * first output line, and sends closeDown when the class finishes. The tests open connections with
 * Connection.FactoryCreateAsync and check the session cookie round trip, error and non-JSON
 * replies, user database rows, device-info queries and clock setting. Further tests cover the
 * daemon factory, the resource cache, PortProvider and StartProcess. The class joins the
 * "processes" collection, so it never runs alongside other tests that start processes.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Http;
using System.Net.Sockets;
using System.Text;
using System.Threading.Tasks;
using BrireTo.SDK.BraviRa.Interface;
using BrireTo.SDK.BraviRa.Models;
using BrireTo.SDK.BraviRa.Services;
using BrireTo.SDK.BraviRa.Utilities;
using BrireTo.SDK.LorvaDex.Core;
using BrireTo.SDK.LorvaDex.Interface;
using BrireTo.SDK.LorvaDex.Legacy;
using BrireTo.SDK.LorvaDex.Utilities;
using GalaSoft.MvvmLight.Ioc;
using Newtonsoft.Json.Linq;
using Xunit;

namespace BrireTo.Tests
{
    /// <summary>
    /// The meter daemon stand-in (stubs/HttpLD) started as a network meter on 127.0.0.1 for the
    /// tests of a class; the host services it needs are registered once for the run (DetectionHost).
    /// </summary>
    public sealed class HttpLDMeter : IDisposable
    {
        /// <summary>
        /// A GUID in the name gives every test run its own temp folder, so two runs never share
        /// files; the folder is removed when the process exits.
        /// </summary>
        public static readonly string Root = Path.Combine(Path.GetTempPath(), "BrireTo-conn-" + Guid.NewGuid().ToString("N"));
        /// <summary>
        /// Passed to HttpLD with -r; it holds the app.js that the resource-cache test later reads
        /// back out of the meter's zip.
        /// </summary>
        public static readonly string Resources = Path.Combine(Root, "res");

        /// <summary>
        /// Resolved through DetectionHost.Stub, so this fixture and DetectionHost start the same
        /// executable from the test output's stubs folder.
        /// </summary>
        public static string Folder => Path.GetDirectoryName(DetectionHost.Stub("HttpLD", "HttpLD.exe"));

        /// <summary>
        /// Runs once, before the first fixture is built. The app.js content written here is exactly
        /// the text ResourceFolderIsPreparedFromTheMetersZip compares against. An IOException
        /// during cleanup is swallowed so that process exit is not disturbed.
        /// </summary>
        static HttpLDMeter()
        {
            Directory.CreateDirectory(Resources);
            File.WriteAllText(Path.Combine(Resources, "app.js"), "var page = 1;");
            AppDomain.CurrentDomain.ProcessExit += (s, e) => { try { Directory.Delete(Root, true); } catch (IOException) { } };
        }

        /// <summary>
        /// Owned by the fixture: Dispose asks it to close and kills it if it does not exit.
        /// </summary>
        private readonly Process _process;
        public ushort Port { get; }
        public string Endpoint => $"127.0.0.1:{Port}";

        /// <summary>
        /// "-p 0" lets the OS pick the port, and the first stdout line ends with ":port". A line
        /// ending in ":50123" therefore gives Port 50123. ReadLine blocks until that line arrives.
        /// If the process writes nothing, the line is "" and ushort.Parse throws, which fails the
        /// whole class. The -serial and -model values are the ones the tests assert.
        /// </summary>
        public HttpLDMeter()
        {
            _process = Process.Start(new ProcessStartInfo(Path.Combine(Folder, "HttpLD.exe"), $"-p 0 -serial 5678 -model 831C -idle 300 -r \"{Resources}\"") { RedirectStandardOutput = true });
            var line = _process.StandardOutput.ReadLine() ?? "";
            Port = ushort.Parse(line.Substring(line.LastIndexOf(':') + 1));
        }

        /// <summary>
        /// Asks the process to shut itself down, waiting at most 3 s for the request and then 5 s
        /// for the exit before killing it. Request errors are ignored because the process may
        /// already be gone.
        /// </summary>
        public void Dispose()
        {
            using (var client = new HttpClient())
            {
                try { client.GetAsync($"http://{Endpoint}/sdk?func=closeDown").Wait(3000); } catch (Exception) { }
            }
            if (!_process.WaitForExit(5000)) _process.Kill();
        }
    }

    /// <summary>
    /// The "processes" collection is defined in DetectionTests.cs with parallelization disabled.
    /// </summary>
    [Collection("processes")]
    public class ConnectionTests : IClassFixture<HttpLDMeter>
    {
        private readonly HttpLDMeter _meter;

        public ConnectionTests(HttpLDMeter meter)
        {
            _meter = meter;
        }

        /// <summary>
        /// Records every handle it is given, so the daemon test can check that the factory
        /// registered each daemon it started. The pid overload resolves the process handle and adds
        /// it to the same list.
        /// </summary>
        private class Jobs : IJobManager
        {
            public List<IntPtr> Added { get; } = new List<IntPtr>();
            public bool AddProcess(int processId) => AddProcess(Process.GetProcessById(processId).Handle);
            public bool AddProcess(IntPtr processHandle) { Added.Add(processHandle); return true; }
            public void Close() => Added.Clear();
            public void Dispose() => Close();
            public LogType Logging => LogType.None;
        }

        /// <summary>
        /// UseCookies = false keeps the handler from storing cookies itself, so any cookie sent
        /// back must come from the Connection's own session handling.
        /// </summary>
        private Task<Connection> Connect() => Connection.FactoryCreateAsync(
            new ConnectionParams { connectionType = ConnectionType.TCP, host = "127.0.0.1", port = _meter.Port, meterType = MeterType.M831C },
            new HttpClientHandler { UseCookies = false });

        [Fact]
        public async Task ConnectionReadsStatusAndSendsItsSessionCookieBack()
        {
            using (var conn = await Connect())
            {
                Assert.Equal($"http://127.0.0.1:{_meter.Port}", conn.BaseUrl);
                // ConnectAsync fills ConnectJsonObject: the serial sits at the top level and the
                // model under "Status".
                var status = await conn.ConnectAsync();
                Assert.True(status.Success && conn.IsConnected);
                Assert.Equal("5678", (string)conn.ConnectJsonObject["serial"]);
                Assert.Equal("831C", (string)conn.ConnectJsonObject["Status"]["model"]);
                Assert.StartsWith("sessionid=", conn.SessionCookie.ToString());

                // The request body bytes become the property value; the getproperty that follows
                // reads index 2 back within the same session.
                Assert.True((await conn.GetJsonAsync("/sdk?func=setproperty&tag=US00&type=string&index=2", Encoding.ASCII.GetBytes("North"))).Success);
                Assert.Equal("North", (string)(await conn.GetJsonAsync("/sdk?func=getproperty&tag=US00&type=string&index=2")).Json["value"]);
                // Text in a reply's strings is read as sent.
                Assert.Equal("Banana", (string)(await conn.GetJsonAsync("/sdk?func=setproperty&tag=US00&type=string&index=3", Encoding.ASCII.GetBytes("Banana"))).Json["value"]);
                // The synchronous GetJson goes through the same connection and sees the value
                // written just before.
                Assert.Equal("Banana", (string)conn.GetJson("/sdk?func=getproperty&tag=US00&type=string&index=3").Json["value"]);
                // The stand-in ends only a session it issued, so this shows the cookie went back.
                Assert.True((await conn.ConnectAsync("/sdk?func=disconnect")).Success);
            }
        }

        [Fact]
        public async Task APlainConnectionOnTheSecureDefaultPortKeepsItInItsUrl()
        {
            // Port 443 with a plain TCP connection must stay explicit in BaseUrl under the http
            // scheme rather than being dropped as a default.
            using (var conn = await Connection.FactoryCreateAsync(new ConnectionParams { connectionType = ConnectionType.TCP, host = "127.0.0.1", port = 443, meterType = MeterType.M831C }))
                Assert.Equal("http://127.0.0.1:443", conn.BaseUrl);
        }

        /// <summary>
        /// Counts each request that passes through before handing it to an inner handler with
        /// cookies off.
        /// </summary>
        private class CountingHandler : DelegatingHandler
        {
            public int Sent;
            public CountingHandler() : base(new HttpClientHandler { UseCookies = false }) { }
            protected override Task<HttpResponseMessage> SendAsync(HttpRequestMessage request, System.Threading.CancellationToken ct) { Sent++; return base.SendAsync(request, ct); }
        }

        [Fact]
        public async Task ACallersDelegatingHandlerCarriesTheRequests()
        {
            var handler = new CountingHandler();
            using (var conn = await Connection.FactoryCreateAsync(new ConnectionParams { connectionType = ConnectionType.TCP, host = "127.0.0.1", port = _meter.Port, meterType = MeterType.M831C }, handler))
                Assert.True((await conn.ConnectAsync()).Success);
            // A nonzero count after disposal shows the requests went through the handler the
            // caller supplied.
            Assert.NotEqual(0, handler.Sent);
        }

        [Fact]
        public async Task ErrorAndNonJsonRepliesAreFailures()
        {
            using (var conn = await Connect())
            {
                // An unknown func maps to ErrorDaemonNoPage, while downloading resources.zip
                // returns bytes that are not JSON and maps to NonJsonResponse.
                var error = await conn.ConnectAsync("/sdk?func=nosuch");
                Assert.False(error.Success);
                Assert.Equal(LDError.ErrorDaemonNoPage, error.Error);

                var zip = await conn.GetJsonAsync("/sdk?func=download&filename=resources.zip");
                Assert.False(zip.Success);
                Assert.Equal(LDError.NonJsonResponse, zip.Error);
            }
        }

        [Fact]
        public async Task UserDatabaseRowsAreAddedReadUpdatedAndDeleted()
        {
            using (var conn = await Connect())
            {
                // Each step depends on the one before: add row Id 5, update it through the filter
                // "Id == 5", read the new Name, delete it by id string (count 1), then a full read
                // returns no rows.
                var db = new UsersDbAccess(conn);
                Assert.True((await db.ScheduleTable.Add(new JObject { ["Id"] = 5, ["Name"] = "Morning" })).Success);
                Assert.True((await db.ScheduleTable.Update(new JObject { ["Name"] = "Evening" }, "Id == 5")).Success);
                Assert.Equal("Evening", (string)(await db.ScheduleTable.Read("Id == 5")).Json["rows"][0]["Name"]);
                Assert.Equal(1, (int)(await db.ScheduleTableDelete("5")).Json["count"]);
                Assert.Empty((await db.ScheduleTable.Read()).Json["rows"]);
            }
        }

        [Fact]
        public async Task DeviceInfoIsQueriedAndTheClockSet()
        {
            // Every query is addressed by the "host:port" endpoint string, and
            // RoundTripMilliseconds is keyed by that same string.
            var query = new DeviceInfoQueryService();
            var status = await query.GetMeterStatus(_meter.Endpoint, false, true);
            Assert.Equal("5678", (string)status["Status"]["sSerialNumber"]);
            Assert.True(query.RoundTripMilliseconds.ContainsKey(_meter.Endpoint));
            Assert.Equal("831C", (string)(await query.GetProperties(_meter.Endpoint))["SysProperties"]["MODL"]);
            Assert.Equal(MeterType.M831C, await query.GetMeterType(_meter.Endpoint));

            // Milliseconds since LDConstants.Epoch. tv_sec is in seconds, so the check compares it
            // with target / 1000 and allows 0–5 s for time passing after the set.
            var target = (long)(new DateTime(2021, 5, 1, 12, 0, 0) - LDConstants.Epoch).TotalMilliseconds;
            Assert.Equal("Success", (string)(await query.SetMeterTime(_meter.Endpoint, false, target))["ResultName"]);
            Assert.InRange((long)(await query.GetMeterStatus(_meter.Endpoint))["Status"]["tv_sec"] - target / 1000, 0, 5);
        }

        [Fact]
        public async Task DaemonIsStartedOnAFreePortAnsweredAndClosed()
        {
            var jobs = new Jobs();
            // The PortProvider is seeded with a port that is free right now. The connection string
            // carries serial 4321 and model M831C, and the test expects it to end in
            // ";S4321M831C;0".
            var factory = new DaemonFactory(new PortProvider(DetectionHost.FreePort()), jobs);
            var connString = DaemonConnection.BuildConnectionString(ConnectionType.Usb, "4321", "M831C", 0);
            // The args start with "-p 0". CreateAsync is expected to write the chosen port into
            // p.port and into this prefix, as the asserts below check.
            var args = $"-p 0 -d {(int)DeviceType.Slm} -c {connString} -r \"{StartProcess.Instance.ResolveHLDResourcePath()}\"";
            var p = new ConnectionParams { connectionType = ConnectionType.USB, meterType = MeterType.M831C, serialNumber = "4321", host = "127.0.0.1", daemonPath = StartProcess.Instance.ResolveHLDPath(), daemonArgs = args };

            var daemon = await factory.CreateAsync(p);
            Assert.NotEqual(0, p.port);
            Assert.StartsWith($"-p {p.port} -d 1 -c {connString} -r", p.daemonArgs);
            Assert.EndsWith(";S4321M831C;0", connString);
            // Exactly one handle is registered, and it is the daemon process's own handle.
            Assert.Equal(daemon.Daemon.Handle, jobs.Added.Single());

            JsonResponse status = null;
            // Polls up to 100 times at 100 ms intervals, about 10 s, while the daemon starts
            // listening. If it never answers, the loop simply ends and the serial assert fails.
            for (var i = 0; i < 100 && status?.Success != true; i++)
            {
                await Task.Delay(100);
                status = await daemon.ConnectAsync();
            }
            Assert.Equal("4321", (string)daemon.ConnectJsonObject["serial"]);

            // The process is captured before Close so its exit can still be awaited afterwards.
            var process = daemon.Daemon;
            await daemon.Close(waitForClose: true);
            Assert.True(process.WaitForExit(5000));
            Assert.False(daemon.IsConnected);
            daemon.Dispose();

            // The synchronous Create registers its daemon too.
            p.port = 0;
            // CreateAsync rewrote the port and args, so both are reset to let Create pick a fresh
            // port from the same "-p 0" template.
            p.daemonArgs = args;
            using (var second = factory.Create(p))
            {
                Assert.Equal(second.Daemon.Handle, jobs.Added.Last());
                await second.Close(waitForClose: true, force: true);
            }
        }

        [Fact]
        public async Task ResourceFolderIsPreparedFromTheMetersZip()
        {
            // ResourceRoot and LocalVersion are static, so they are set before each call. Remote
            // version "5.0.1" becomes the folder "5.01", and the meter's zip is unpacked into it.
            var cache = new RemoteResourceCache(StartProcess.Instance);
            RemoteResourceCache.ResourceRoot = Path.Combine(HttpLDMeter.Root, "cache");
            RemoteResourceCache.LocalVersion = "9.0.0";
            var folder = await cache.PrepResourceCacheIfNeeded($"http://127.0.0.1:{_meter.Port}", MeterType.HLDS, "5.0.1");
            Assert.Equal(Path.Combine(HttpLDMeter.Root, "cache", "5.01"), folder);
            Assert.Equal("var page = 1;", File.ReadAllText(Path.Combine(folder, "app.js")));

            // The thresholds are short forms: "4.10" for HLDS, "2.40" for AUD.
            var root = RemoteResourceCache.ResourceRoot;
            // Below the HLDS threshold "4.10", "4.0.5" goes to "legacy", while "4.3.2" gets its
            // own "4.32" folder. For AUD, "2.4.0" is at the threshold and resolves to the root
            // itself.
            Assert.Equal(Path.Combine(root, "4.32"), await cache.PrepResourceCacheIfNeeded($"http://127.0.0.1:{_meter.Port}", MeterType.HLDS, "4.3.2"));
            Assert.Equal(Path.Combine(root, "legacy"), await cache.PrepResourceCacheIfNeeded($"http://127.0.0.1:{_meter.Port}", MeterType.HLDS, "4.0.5"));
            Assert.Equal(root, await cache.PrepResourceCacheIfNeeded($"http://127.0.0.1:{_meter.Port}", MeterType.AUD, "2.4.0"));
        }

        [Fact]
        public void PortProviderSkipsAPortInUse()
        {
            // The listener holds a port for the whole test so that PortProvider sees it taken. The
            // finally block releases it even when an assert fails.
            var listener = new TcpListener(IPAddress.Loopback, 0);
            listener.Start();
            try
            {
                var used = (ushort)((IPEndPoint)listener.LocalEndpoint).Port;
                var ports = new PortProvider(used);
                Assert.False(ports.IsPortAvailable(used));
                // The first port handed out must be above the busy seed, and consecutive calls
                // must not return the same port.
                var first = ports.GetNextAvailablePort();
                Assert.True(first > used);
                Assert.NotEqual(first, ports.GetNextAvailablePort());
            }
            finally
            {
                listener.Stop();
            }
        }

        [Fact]
        public async Task ProcessOutputAndExitCodeAreCaptured()
        {
            // The command writes one line to stdout and one to stderr, then exits with code 3, so
            // each captured field can be checked separately. It needs /bin/sh on the host.
            var result = await StartProcess.Instance.RunProcessAsync("/bin/sh", "-c \"echo out; echo err 1>&2; exit 3\"");
            Assert.True(result.Completed);
            Assert.Equal(3, result.ExitCode);
            Assert.Equal("out", result.Output.Trim());
            Assert.Equal("err", result.Error.Trim());
            // Starting a path that does not exist surfaces as InvalidOperationException, not as a
            // failed result.
            await Assert.ThrowsAsync<InvalidOperationException>(() => StartProcess.Instance.RunProcessAsync(Path.Combine(HttpLDMeter.Root, "missing"), ""));
        }
    }
}
