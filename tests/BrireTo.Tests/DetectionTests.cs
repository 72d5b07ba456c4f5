/*
 * Tests meter detection and the messaging around it: the known-meter list and its file, the TCP,
 * local-USB and schedule monitors, a BLE adapter fed hand-built advertisements, the JSON-over-TCP
 * channel, and ConnectionService working through a connection server process. DetectionHost
 * registers one LDEnvironment and an IHttpClientFactory in SimpleIoc at module load, before any
 * test, and it starts and stops HttpLD meter processes on loopback. Each DetectionTests instance
 * gets its own data folder with a FileDataStoreProvider and an OptionsFileManager, both torn down
 * after the test. Events are gathered in BlockingCollections and awaited with Next, which waits at
 * most 15 s per item.
 */
using System;
using System.Collections.Concurrent;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Runtime.CompilerServices;
using System.Text;
using System.Threading.Tasks;
using BrireTo.SDK.BraviRa.Base.Bluetooth;
using BrireTo.SDK.BraviRa.Interface;
using BrireTo.SDK.BraviRa.Interface.Bluetooth;
using BrireTo.SDK.BraviRa.Models;
using BrireTo.SDK.BraviRa.Monitors;
using BrireTo.SDK.BraviRa.Services;
using BrireTo.SDK.BraviRa.Utilities;
using BrireTo.SDK.LorvaDex.Core;
using BrireTo.SDK.LorvaDex.Extension;
using BrireTo.SDK.LorvaDex.Interface;
using BrireTo.SDK.LorvaDex.Legacy;
using BrireTo.SDK.LorvaDex.Utilities;
using GalaSoft.MvvmLight.Ioc;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using Xunit;

namespace BrireTo.Tests
{
    /// <summary>Tests that start the stand-ins' processes run one at a time.</summary>
    [CollectionDefinition("processes", DisableParallelization = true)]
    public class ProcessCollection { }

    /// <summary>
    /// Helpers shared by both test files: the environment registration, free ports, and starting
    /// and stopping meter processes.
    /// </summary>
    internal static class DetectionHost
    {
        /// <summary>
        /// A unique temp folder for each run, removed at process exit.
        /// </summary>
        public static readonly string Root = Path.Combine(Path.GetTempPath(), "brireto-det-" + Guid.NewGuid().ToString("N"));

        /// <summary>
        /// Resolves an executable under the test output's "stubs/&lt;name&gt;" folder.
        /// </summary>
        public static string Stub(string name, string exe) => Path.Combine(AppContext.BaseDirectory, "stubs", name, exe);

        /// <summary>
        /// LDEnvironmentLegacy resolves the environment once per process, so one environment,
        /// registered before any test runs, holds every argument the jobs read: the daemon's
        /// folder and resources, and the channel port handed to the connection server.
        /// </summary>
        [ModuleInitializer]
        internal static void Register()
        {
            // The resources folder is created first so that the "-r" argument points at a folder
            // that exists.
            var res = Path.Combine(Root, "res");
            Directory.CreateDirectory(res);
            // The argument array is laid out like a command line with the program name first. The
            // "--connport" value is a port that is free now;
            // ConnectionServiceTracksAMeterThroughTheConnectionServer reads it back from the same
            // array.
            var env = new LDEnvironment(new FileDataStoreProvider(Root), new NoOpFileSystemHelper(),
                new[] { "testhost", "-hld", Path.GetDirectoryName(Stub("HttpLD", "HttpLD.exe")), "-r", res, "--connport", FreePort().ToString() });
            SimpleIoc.Default.Register<ILdEnvironment>(() => env);
            SimpleIoc.Default.Register<IHttpClientFactory>(() => new HttpClientFactory());
            // Reading CommandLineArgs here forces the legacy environment to resolve now, with
            // these arguments, before any test can touch it.
            _ = LDEnvironmentLegacy.CommandLineArgs;
            AppDomain.CurrentDomain.ProcessExit += (s, e) => { try { Directory.Delete(Root, true); } catch (IOException) { } };
        }

        public static ushort FreePort()
        {
            // Binds port 0 to get an OS-assigned port, reads it, and releases it for the caller.
            var l = new TcpListener(IPAddress.Loopback, 0);
            l.Start();
            var port = (ushort)((IPEndPoint)l.LocalEndpoint).Port;
            l.Stop();
            return port;
        }

        /// <summary>The meter stand-in as a network meter; returns its process and port.</summary>
        public static (Process, ushort) StartMeter(string args)
        {
            // Same port handshake as HttpLDMeter: the last ":"-separated part of the first stdout
            // line. The "-idle 120" argument and any extra args are passed through.
            var p = Process.Start(new ProcessStartInfo(Stub("HttpLD", "HttpLD.exe"), "-p 0 -idle 120 " + args) { RedirectStandardOutput = true });
            var line = p.StandardOutput.ReadLine() ?? "";
            return (p, ushort.Parse(line.Substring(line.LastIndexOf(':') + 1)));
        }

        public static void StopMeter(Process p, ushort port)
        {
            // Sends closeDown, waits up to 3 s for the request and 5 s for the exit, then kills
            // the process; errors from the request are ignored.
            try { new System.Net.Http.HttpClient().GetAsync($"http://127.0.0.1:{port}/sdk?func=closeDown").Wait(3000); } catch (Exception) { }
            if (!p.WaitForExit(5000)) p.Kill();
        }

        /// <summary>
        /// Takes the next item that matches, waiting at most 15 s on a pool thread: an awaited
        /// reply may resume the test on a channel's read loop, which must not be blocked.
        /// </summary>
        public static Task<T> Next<T>(this BlockingCollection<T> events, Func<T, bool> match = null) => Task.Run(() =>
        {
            // The deadline is fixed once. Each TryTake waits only the time that remains, clamped
            // at zero so a negative timeout never reaches TryTake. After 14 s, for example, the
            // next wait is 1 s. Items that do not match are discarded. The method throws once the
            // wait ends empty.
            var until = DateTime.UtcNow.AddSeconds(15);
            while (events.TryTake(out var e, until - DateTime.UtcNow > TimeSpan.Zero ? until - DateTime.UtcNow : TimeSpan.Zero))
                if (match == null || match(e)) return e;
            throw new TimeoutException("no " + typeof(T).Name);
        });
    }

    [Collection("processes")]
    public class DetectionTests : IDisposable
    {
        /// <summary>
        /// A fresh folder per test instance, so list and options files never leak between tests.
        /// </summary>
        private readonly string _root = Path.Combine(DetectionHost.Root, Guid.NewGuid().ToString("N"));
        private readonly FileDataStoreProvider _dsp;
        private readonly OptionsFileManager _options;
        private readonly LogProvider _logs = new LogProvider();

        public DetectionTests()
        {
            _dsp = new FileDataStoreProvider(_root);
            // Bound to the environment DetectionHost registered. Dispose releases it before
            // deleting the folder.
            _options = new OptionsFileManager(_dsp, SimpleIoc.Default.GetInstance<ILdEnvironment>());
        }

        public void Dispose()
        {
            _options.Dispose();
            try { Directory.Delete(_root, true); } catch (IOException) { }
        }

        /// <summary>
        /// Path of a named file in the data store's Misc folder, where the known-meter and project
        /// lists live.
        /// </summary>
        private string MiscFile(string name) => _dsp.GetPathProvider().Misc(name);

        /// <summary>
        /// Reports the network as available with an empty broadcast-address list.
        /// </summary>
        private class Network : INetworkStatusInfo
        {
            public bool IsNetworkAvailable => true;
            public System.Collections.Generic.IList<IPAddress> AvailableBroadcastAddresses => new IPAddress[0];
        }

        /// <summary>
        /// Accepts every process without keeping track of any.
        /// </summary>
        private class Jobs : IJobManager
        {
            public bool AddProcess(int processId) => true;
            public bool AddProcess(IntPtr processHandle) => true;
            public void Close() { }
            public void Dispose() { }
            public LogType Logging => LogType.None;
        }

        /// <summary>The caller's USB detector: raises what the test tells it.</summary>
        private class Detector : IDeviceDetector
        {
            public bool Active { get; private set; }
            public ConnectionType ConnectionType => ConnectionType.USB;
            public event EventHandler<DeviceDetectionEventArgs> Attached;
            public event EventHandler<DeviceDetectionEventArgs> Detached;
            public void Initialize() { }
            public void Start() => Active = true;
            public void Stop() => Active = false;
            public void Refresh() { }
            public void Dispose() { }
            /// <summary>
            /// Attach and Detach raise their events synchronously on the caller's thread.
            /// </summary>
            public void Attach(KnownMeterEntry e) => Attached?.Invoke(this, new DeviceDetectionEventArgs { Entry = e });
            public void Detach(KnownMeterEntry e) => Detached?.Invoke(this, new DeviceDetectionEventArgs { Entry = e });
        }

        /// <summary>The caller's BLE adapter: advertisement bytes are fed in by the test.</summary>
        private class Adapter : BleAdapterBase
        {
            public Adapter() : base(new LogProvider()) { }
            public readonly BlockingCollection<string> Sent = new BlockingCollection<string>();
            protected override void OnStopScanning() { }
            protected override Task OnStartScanning() => Task.CompletedTask;
            /// <summary>
            /// All nodes share the adapter's Sent collection, so the test sees whatever a node
            /// transmits.
            /// </summary>
            protected override IBleNode BleNodeFactory(string address, string key) => new Node(address, key, Sent);
            /// <summary>
            /// Wraps the bytes in advertisement data carrying the given RSSI and passes them to the
            /// base class. Update's result is ignored, so short data is still handed on.
            /// </summary>
            public void Advertise(string address, int rssi, byte[] data)
            {
                var adv = new LDBleAdvData(address) { Rssi = rssi };
                adv.Update(data);
                AddOrUpdateDevice(adv);
            }
        }

        private class Node : BleNodeBase
        {
            private readonly BlockingCollection<string> _sent;
            public Node(string address, string key, BlockingCollection<string> sent) : base(address, key) { _sent = sent; }
            /// <summary>
            /// Connect only flips the flag; no transport is involved.
            /// </summary>
            public override Task Connect() { Connected = true; return Task.CompletedTask; }
            public override void Disconnect() => Connected = false;
            public override Task Send(byte[] data) { _sent.Add(Encoding.ASCII.GetString(data)); return Task.CompletedTask; }
        }

        [Fact]
        public async Task KnownMeterListIsRepairedManagedAndSavedWithEvents()
        {
            // Two entries share Id 1. The file is cut just before the third object and left with a
            // trailing comma, so the third entry is lost to the cut.
            var entries = new[]
            {
                new KnownMeterEntry { Id = 1, Type = MeterType.M831C, SerialNumber = "1001", Nickname = "North" },
                new KnownMeterEntry { Id = 1, Type = MeterType.M831C, SerialNumber = "1002", ActiveHost = "127.0.0.5", ActivePort = 80, FixedSite = true },
                new KnownMeterEntry { Id = 4, Type = MeterType.M831C, SerialNumber = "1003" },
            };
            var text = JsonConvert.SerializeObject(entries);
            Directory.CreateDirectory(Path.GetDirectoryName(MiscFile("x")));
            File.WriteAllText(MiscFile("knownmeterlist.json"), text.Substring(0, text.LastIndexOf(",{")) + ",");

            using var km = new KnownMeterManager(_options, _dsp, _logs);
            // The duplicate Id is renumbered to 2, the cut text is kept as a ".recovery" copy, and
            // the file is rewritten with the two entries that survive.
            Assert.Equal(new[] { 1, 2 }, km.Items.Select(i => i.Id));
            Assert.Equal(text.Substring(0, text.LastIndexOf(",{")) + ",", File.ReadAllText(Directory.GetFiles(Path.GetDirectoryName(MiscFile("x")), "knownmeterlist-*.recovery").Single()));
            Assert.Equal(2, JArray.Parse(File.ReadAllText(MiscFile("knownmeterlist.json"))).Count);

            var events = new BlockingCollection<string>();
            km.Added += (s, e) => events.Add("added " + e.Id);
            km.Resolved += (s, e) => events.Add($"resolved {e.Id} {e.SerialNumber}");
            km.DuplicateFound += (s, e) => events.Add($"duplicate {e.OriginalID} {e.DuplicateID}");
            km.Hidden += (s, e) => events.Add("hidden " + e.Id);
            km.Forgotten += (s, e) => events.Add("forgotten " + e.Id);
            km.NicknameChanged += (s, e) => events.Add($"nickname {e.Id} {e.Nickname}");

            // The returned id is 3, the next after the two loaded entries.
            var id = km.MonitorItem("127.0.0.2", 8080, false);
            Assert.Equal("added 3", await events.Next());
            Assert.Contains(new EndpointEntry("127.0.0.2", 8080, false), km.GetMonitoredEndpoints());
            km.Resolve(id, MeterType.M831C, "1003");
            Assert.Equal("resolved 3 1003", await events.Next());
            // An unresolved entry that turns out to be a meter already listed is dropped.
            var twin = km.MonitorItem("127.0.0.3", 8080, false);
            Assert.Equal("added 4", await events.Next());
            km.Resolve(twin, MeterType.M831C, "1001");
            Assert.Equal("resolved 4 ", await events.Next());
            Assert.Null(km.GetEntry(twin));
            // Id 4 is free again after the twin was dropped, so the next item reuses it.
            var dup = km.MonitorItem("127.0.0.4", 8080, false);
            Assert.Equal("added 4", await events.Next());
            // The later entry is removed, and the event names the original id first and the
            // duplicate second.
            km.ResolveDuplicate(km.GetEntry(1), km.GetEntry(dup));
            Assert.Equal("duplicate 1 4", await events.Next());
            Assert.Null(km.GetEntry(dup));

            km.HideItem(1);
            Assert.Equal("hidden 1", await events.Next());
            // Once entry 1 is hidden, its meter is no longer reported.
            Assert.False(km.ShouldReportNonFixedSite(MeterType.M831C, "1001"));
            km.NicknameItem(2, "Pole 7");
            Assert.Equal("nickname 2 Pole 7", await events.Next());
            km.ForgetItem(2);
            Assert.Equal("forgotten 2", await events.Next());

            // A separate reader loading the saved file sees entry 1 hidden with its nickname and
            // entry 3 without one; entries 2 and 4 are gone.
            using var reader = new KnownMeterReader(_options, _dsp, _logs);
            Assert.Equal(new[] { "1 North True 1001", "3  False 1003" }, reader.Items.Select(i => $"{i.Id} {i.Nickname} {i.Hidden} {i.SerialNumber}"));
        }

        [Fact]
        public async Task KnownMeterEditsInABurstAllStand()
        {
            // Rows formats items as "Id Nickname Hidden Host:Port"; Saved applies the same format
            // to what is on disk.
            string Rows(System.Collections.Generic.IEnumerable<KnownMeterEntry> items) => string.Join("; ", items.Select(i => $"{i.Id} {i.Nickname} {i.Hidden} {i.ActiveHost}:{i.ActivePort}"));
            string Saved() => Rows(JsonConvert.DeserializeObject<KnownMeterEntry[]>(File.ReadAllText(MiscFile("knownmeterlist.json"))));
            using var km = new KnownMeterManager(_options, _dsp, _logs);
            using var reader = new KnownMeterReader(_options, _dsp, _logs);

            // Thirty entries get ids 1–30. The 40 quick port updates on entry 5 must end at the
            // last one, 8040, and entry 4 is forgotten, so it is left out of expected.
            for (var n = 1; n <= 30; n++) km.MonitorItem($"127.0.0.{n}", 8080, false);
            km.NicknameItem(1, "North");
            km.NicknameItem(2, "South");
            km.HideItem(3);
            km.ForgetItem(4);
            for (ushort port = 8001; port <= 8040; port++) km.UpdateTcpItem(5, "127.0.1.5", port, false, false);
            var expected = string.Join("; ", Enumerable.Range(1, 30).Where(n => n != 4).Select(n => n switch
            {
                1 => "1 North False 127.0.0.1:8080", 2 => "2 South False 127.0.0.2:8080", 3 => "3  True 127.0.0.3:8080", 5 => "5  False 127.0.1.5:8040",
                _ => $"{n}  False 127.0.0.{n}:8080",
            }));

            // Waits for the second reader to follow the file, then for any late reload of the burst.
            var until = DateTime.UtcNow.AddSeconds(10);
            while (Rows(reader.Items) != expected && DateTime.UtcNow < until) await Task.Delay(50);
            // The extra half-second gives any reload triggered late in the burst time to land
            // before the final compare.
            await Task.Delay(500);
            Assert.Equal(expected, Rows(reader.Items));
            // No reload read a half-written file: none left a recovery copy.
            Assert.Empty(Directory.GetFiles(Path.GetDirectoryName(MiscFile("x")), "*.recovery"));
            // The manager, the file on disk, and the file after the manager is disposed must all
            // agree with what the reader ended on.
            Assert.Equal(expected, Rows(km.Items));
            Assert.Equal(expected, Saved());
            km.Dispose();
            Assert.Equal(expected, Saved());
        }

        /// <summary>
        /// The cases are: second object complete but no closing bracket, cut after a comma inside
        /// the object, cut mid-object, and stray closing brackets. The first three keep ids 1 and
        /// 2; the last keeps nothing. Every case reports a parse issue and leaves exactly one
        /// recovery file.
        /// </summary>
        [Theory]
        [InlineData("{\"Id\":2,\"SerialNumber\":\"12\"}", "1 2")]
        [InlineData("{\"Id\":2,\"SerialNumber\":\"12\",", "1 2")]
        [InlineData("{\"Id\":2,\"SerialNumber\":\"12\"", "1 2")]
        [InlineData("{\"Id\":2}]]", "")]
        public void ACutListIsClosedWhereItWasCut(string tail, string ids)
        {
            Directory.CreateDirectory(Path.GetDirectoryName(MiscFile("x")));
            File.WriteAllText(MiscFile("knownmeterlist.json"), "[{\"Id\":1,\"SerialNumber\":\"11\"}," + tail);
            using var reader = new KnownMeterReader(_options, _dsp, _logs);
            Assert.Equal(ids, string.Join(" ", reader.Items.Select(i => i.Id)));
            Assert.True(reader.HadParseIssue);
            Assert.Single(Directory.GetFiles(Path.GetDirectoryName(MiscFile("x")), "*.recovery"));
        }

        [Fact]
        public void ConvertImportsTheLegacyLists()
        {
            // Seeds the legacy files. A project holds meter 2001 named "Gate/1", meter 2002 is
            // hidden, one IP endpoint is listed, and the catalog maps 2001 to CatalogID 7, whose
            // auto-download setting is Scheduled.
            var old = _dsp.GetPathProvider().ProgDataPcbRoot("Misc");
            Directory.CreateDirectory(old);
            File.WriteAllText(Path.Combine(old, "TabHeaderList.json"), JsonConvert.SerializeObject(new[] { new { Type = TabType.Project, Name = "Airport", Meters = new[] { new MeterUniqueId(MeterType.M831C, "2001", "", 0) { MeterName = "Gate/1" } } } }));
            File.WriteAllText(Path.Combine(old, "HiddenMeterList.json"), JsonConvert.SerializeObject(new[] { new MeterUniqueId(MeterType.M831C, "2002", "", 0) }));
            File.WriteAllText(Path.Combine(old, "IpList.json"), JsonConvert.SerializeObject(new[] { new MeterUniqueId(MeterType.Unknown, "", "127.0.0.2", 8080) }));
            File.WriteAllText(Path.Combine(old, "MeterCatalog.json"), JsonConvert.SerializeObject(new[] { new { MeterType = MeterType.M831C, SerialNumber = "2001", CatalogID = 7 } }));
            File.WriteAllText(Path.Combine(old, "AutoDownloadConfig.json"), JsonConvert.SerializeObject(new System.Collections.Generic.Dictionary<int, DownloadEvent> { [7] = DownloadEvent.Scheduled }));

            using var km = new KnownMeterManager(_options, _dsp, _logs);
            // After conversion the project sits in projectList.json, the nickname loses its "/",
            // and the download setting reaches meter 2001 through catalog id 7. The result has
            // three entries, including the monitored endpoint.
            km.Convert();
            var gate = km.GetNonFixedSite(MeterType.M831C, "2001");
            var project = JArray.Parse(File.ReadAllText(MiscFile("projectList.json"))).Single();
            Assert.Equal(((int)project["Id"], "Airport"), (gate.ProjectId, (string)project["Name"]));
            Assert.Equal(("Gate1", DownloadEvent.Scheduled), (gate.Nickname, gate.AutoDownload));
            Assert.True(km.GetNonFixedSite(MeterType.M831C, "2002").Hidden);
            Assert.Equal(3, km.Items.Count);
            Assert.Contains(new EndpointEntry("127.0.0.2", 8080, false), km.GetMonitoredEndpoints());
        }

        [Fact]
        public async Task TcpMonitorFindsAKnownMeterAndLosesItWhenItStops()
        {
            var (meter, port) = DetectionHost.StartMeter("-serial 3001 -model 831C");
            // ScanPeriod is set to 1 before the manager and monitor are built so they pick it up.
            _options.Set("Options", "ScanPeriod", 1);
            using var km = new KnownMeterManager(_options, _dsp, _logs);
            km.MonitorItem("127.0.0.1", port, false);
            using var tcp = new TcpMonitor(km, _logs, new Network(), new DeviceInfoQueryService());
            var events = new BlockingCollection<ConnectionEventArgs>();
            tcp.DeviceFound += (s, e) => events.Add(e);
            tcp.DeviceLost += (s, e) => { events.Add(e); return Task.CompletedTask; };
            try
            {
                tcp.StartMonitoring();
                var found = await events.Next();
                Assert.Equal((ConnectionState.Found, "3001", MeterType.M831C, port), (found.State, found.Connection.SerialNumber, found.Connection.MeterType, found.Connection.Port));
                Assert.Equal("3001", km.GetEntry(found.Connection.Id).SerialNumber);
            }
            finally
            {
                DetectionHost.StopMeter(meter, port);
            }
            // Once the meter process is stopped, the next monitor event must be Lost.
            Assert.Equal(ConnectionState.Lost, (await events.Next()).State);
            await tcp.StopMonitoring();
        }

        [Fact]
        public async Task ScheduleMonitorSetsTheMetersClock()
        {
            var (meter, port) = DetectionHost.StartMeter("-serial 3002 -model 831C");
            try
            {
                var query = new DeviceInfoQueryService();
                var endpoint = $"127.0.0.1:{port}";
                // Returns the meter clock minus local wall-clock time in ms. tv_sec and tv_usec
                // are compared with UTC plus the local offset, measured from LDConstants.Epoch.
                long MeterClockOffMs(JObject s) => (long)s["Status"]["tv_sec"] * 1000 + (long)s["Status"]["tv_usec"] / 1000
                    - (long)(DateTime.UtcNow + TimeZoneInfo.Local.GetUtcOffset(DateTime.UtcNow) - LDConstants.Epoch).TotalMilliseconds;
                await query.SetMeterTime(endpoint, false, (long)(DateTime.Now.AddHours(-2) - LDConstants.Epoch).TotalMilliseconds);
                // Two hours behind is -7,200,000 ms; the range allows 100 s either way.
                Assert.InRange(MeterClockOffMs(await query.GetMeterStatus(endpoint)), -7300000, -7100000);

                _options.Set("Options", "ScanPeriod", 1);
                using var km = new KnownMeterManager(_options, _dsp, _logs);
                km.MonitorItem("127.0.0.1", port, false);
                using var tcp = new TcpMonitor(km, _logs, new Network(), query);
                var found = new TaskCompletionSource<int>();
                tcp.DeviceFound += (s, e) => found.TrySetResult(e.Connection.Id);
                tcp.StartMonitoring();
                var id = await found.Task.WaitAsync(TimeSpan.FromSeconds(15));
                while (!await tcp.PingDevice(id)) await Task.Delay(50);

                // A sync time of day just passed runs the alarm at once.
                _options.Set("Options", "SyncOnTimeOfDay", true);
                _options.Set("Options", "SyncMeterTime", true);
                // Sets the sync time to the current minute of the day.
                _options.Set("Options", "SyncTimeTotalMinutes", (int)DateTime.Now.TimeOfDay.TotalMinutes);
                using var schedule = new ScheduleMonitor(new IMonitor[] { tcp }, km, _logs, query);
                var until = DateTime.UtcNow.AddSeconds(15);
                // Polls every 200 ms, for up to 15 s, until the meter clock is within 5 s of local
                // time.
                while (Math.Abs(MeterClockOffMs(await query.GetMeterStatus(endpoint))) > 5000 && DateTime.UtcNow < until)
                    await Task.Delay(200);
                Assert.InRange(MeterClockOffMs(await query.GetMeterStatus(endpoint)), -5000, 5000);
                await tcp.StopMonitoring();
            }
            finally
            {
                DetectionHost.StopMeter(meter, port);
            }
        }

        [Fact]
        public async Task LocalMonitorStartsADaemonOnAttachAndDropsItOnDetach()
        {
            // JobManager is static and shared across tests, so it is only assigned when still
            // unset.
            StartProcess.JobManager ??= new Jobs();
            using var km = new KnownMeterManager(_options, _dsp, _logs);
            var detector = new Detector();
            using var local = new LocalMonitor(km, detector, new DaemonFactory(new PortProvider(DetectionHost.FreePort()), new Jobs()));
            var events = new BlockingCollection<ConnectionEventArgs>();
            local.DeviceFound += (s, e) => events.Add(e);
            local.DeviceLost += (s, e) => { events.Add(e); return Task.CompletedTask; };
            local.StartMonitoring();
            var entry = new KnownMeterEntry { Id = 5, Type = MeterType.M831C, SerialNumber = "4001" };
            // Attaching through the detector should make LocalMonitor start a daemon. The Found
            // event carries entry id 5 and the daemon's firmware "4.1.0".
            detector.Attach(entry);

            var found = await events.Next();
            Assert.Equal((ConnectionState.Found, 5, "4.1.0"), (found.State, found.Connection.Id, found.Connection.FirmwareVersion));
            using (var status = await found.Connection.GetJsonAsync("sdk?func=getStatusInfo"))
                Assert.Equal("4001", (string)status.Json["Status"]["sSerialNumber"]);

            detector.Detach(entry);
            Assert.Equal(ConnectionState.Lost, (await events.Next()).State);
            // The daemon was closed with the connection: its port no longer answers.
            await Assert.ThrowsAnyAsync<SocketException>(() => new TcpClient().ConnectAsync(IPAddress.Loopback, found.Connection.Port));
        }

        [Fact]
        public async Task BleAdapterReportsAdvertisementsAndAnswersLocally()
        {
            // Builds an advertisement with the adapter's company id, a NUL-padded serial, a
            // battery byte at 18 and the M821 type at 21.
            byte[] Adv(string serial, byte battery)
            {
                var b = new byte[22];
                BitConverter.GetBytes(BleAdapterBase.LD_BLE_COMPANY_ID).CopyTo(b, 0);
                Encoding.ASCII.GetBytes(serial.PadRight(7, '\0')).CopyTo(b, 2);
                b[18] = battery;
                b[21] = (byte)SpartanMeterType.M821;
                return b;
            }
            using var ble = new Adapter();
            var events = new BlockingCollection<string>();
            ble.DeviceFound += (s, e) => events.Add($"found {e.Id} {e.AdvData.SerialNumber}");
            ble.AdvertiseUpdate += (s, e) => events.Add($"update {e.AdvData.BatteryPercent}");
            ble.DeviceLost += (s, e) => events.Add($"lost {e.SerialNumber} {e.MeterType == MeterType.M821}");
            ble.Receive += (s, e) => events.Add($"receive {Encoding.ASCII.GetString(e.Data).TrimEnd()}");
            await ble.StartScanning();

            ble.Advertise("aa:01", -95, Adv("5001", 80));
            ble.Advertise("aa:02", -50, Adv("B5002", 80));
            ble.Advertise("aa:03", -50, Adv("5003", 90));
            // The first Found event is for aa:03, so neither of the two earlier advertisements
            // produced one.
            Assert.Equal("found aa:03 5003", await events.Next());
            // A new advertisement from a known address raises an update carrying the new battery
            // value, despite the weaker RSSI.
            ble.Advertise("aa:03", -99, Adv("5003", 70));
            Assert.Equal("update 70", await events.Next());

            var key = MeterKeyProvider.GetMeterKey(MeterType.M821.GetConnectionString(), "5003");
            // The adapter answers "R2\0", "AdvData" and "R115" itself through Receive.
            // Substring(8) strips the "receive " prefix before parsing the JSON. "R7" is not
            // answered this way; it goes to the node's Send.
            ble.Send(key, Encoding.ASCII.GetBytes("R2\0"));
            Assert.Equal("receive 5003", await events.Next());
            ble.Send(key, Encoding.ASCII.GetBytes("AdvData"));
            Assert.Equal(70, (int)JObject.Parse((await events.Next()).Substring(8))["BatteryPercent"]);
            ble.Send(key, Encoding.ASCII.GetBytes("R115"));
            Assert.Equal("receive 730", await events.Next());
            ble.Send(key, Encoding.ASCII.GetBytes("R7"));
            Assert.Equal("R7", await ble.Sent.Next());

            // The node never connects: after the grace period it is reported lost.
            Assert.Equal("lost 5003 True", await events.Next());
            ble.StopScanning();
        }

        [Fact]
        public async Task ChannelCarriesRequestsRepliesNoticesAndPings()
        {
            var port = DetectionHost.FreePort();
            // Each new channel echoes the incoming "cmd" back as "echo" and records the message in
            // seen.
            using var server = new JsonTcpServer(port);
            var peers = new BlockingCollection<ILDMessageChannel<JObject>>();
            var seen = new BlockingCollection<JObject>();
            server.NewConnection += (s, ch) =>
            {
                ch.Received += (o, msg) => { seen.Add(msg); return Task.FromResult(new JObject { ["echo"] = msg["cmd"] }); };
                peers.Add(ch);
            };
            server.Start();

            using (var raw = new TcpClient())
            {
                await raw.ConnectAsync(IPAddress.Loopback, port);
                var stream = raw.GetStream();
                var two = Encoding.ASCII.GetBytes("{\"cmd\":\"a\",\"__msgId__\":7}\u0003{\"cmd\":\"b\",\"__msgId__\":8}\u0003");
                stream.Write(two, 0, two.Length);
                var got = new StringBuilder();
                var buffer = new byte[256];
                while (got.ToString().Count(c => c == '\u0003') < 2)
                    got.Append(Encoding.ASCII.GetString(buffer, 0, await stream.ReadAsync(buffer, 0, buffer.Length)));
                var replies = got.ToString().Split('\u0003', StringSplitOptions.RemoveEmptyEntries).Select(JObject.Parse);
                Assert.Equal(new[] { "a:7", "b:8" }, replies.Select(r => $"{r["echo"]}:{r["__msgResId__"]}").OrderBy(r => r));
            }
            (await peers.Next()).Dispose();

            // Text outside ASCII crosses both ways.
            using var client = new JsonTcpClient("127.0.0.1", port, null, listening: true);
            client.Received += (o, msg) => Task.FromResult(new JObject { ["heard"] = msg["notice"] });
            var reply = await client.Send(new JObject { ["cmd"] = "Brücke Süd" });
            // The first request from this client is numbered 0, and the client's ping later
            // reaches the server numbered 1.
            Assert.Equal(("Brücke Süd", 0u), ((string)reply["echo"], (uint)reply["__msgResId__"]));
            Assert.Equal("Brücke Süd", (string)(await seen.Next(m => ((string)m["cmd"]).StartsWith("Br")))["cmd"]);
            var peer = await peers.Next();
            // The server sends its own request down the channel, and the client's Received handler
            // answers it.
            var answer = await peer.Send(new JObject { ["notice"] = "Süd added" });
            Assert.Equal("Süd added", (string)answer["heard"]);
            Assert.Equal(1u, (uint)(await seen.Next(m => (string)m["cmd"] == "ping"))["__msgId__"]);
            peer.Dispose();
            server.Stop();
        }

        [Fact]
        public async Task ServerAcceptsOnAfterAConnectionSubscriberThrows()
        {
            var port = DetectionHost.FreePort();
            using var server = new JsonTcpServer(port);
            var peers = new BlockingCollection<ILDMessageChannel<JObject>>();
            var n = 0;
            // The subscriber throws on the first connection only; the second connection must still
            // be accepted and reported.
            server.NewConnection += (s, ch) => { peers.Add(ch); if (++n == 1) throw new InvalidOperationException("first"); };
            server.Start();
            using var first = new TcpClient();
            await first.ConnectAsync(IPAddress.Loopback, port);
            var peer = await peers.Next();
            using var second = new TcpClient();
            await second.ConnectAsync(IPAddress.Loopback, port);
            (await peers.Next()).Dispose();
            peer.Dispose();
            server.Stop();
        }

        [Fact]
        public async Task ConnectionServiceTracksAMeterThroughTheConnectionServer()
        {
            var args = LDEnvironmentLegacy.CommandLineArgs;
            // The connection server port comes from the "--connport" argument registered at module
            // load.
            var connPort = int.Parse(args[Array.IndexOf(args, "--connport") + 1]);
            var (meter, port) = DetectionHost.StartMeter("-serial 6001 -model 831C -host 127.0.0.2");
            // Launches the connection server executable from the stubs folder; the wait result is
            // handed to the client used in Initialize.
            var proc = new LDProcessService { ConnectionServerPath = DetectionHost.Stub("ConnectionServer", "MelmeRenerver") };
            using var service = new ConnectionService(_logs);
            try
            {
                service.Initialize(new JsonTcpClient("127.0.0.1", connPort, proc.WaitUntilConnectionServerLaunch(), listening: true), proc);
                var changes = new BlockingCollection<ConnectionAggregationEventArgs>();
                service.ConnectionChange += (s, e) => changes.Add(e);
                var gone = new TaskCompletionSource<bool>();
                service.Disconnected += (s, e) => gone.TrySetResult(true);

                var id = await service.AddToMonitoring("127.0.0.2", port, false, 0, false, "Pole");
                // Adding the same port again under "localhost" returns 0 instead of a new id.
                Assert.Equal(0, await service.AddToMonitoring("localhost", port, false, 0, false));
                var added = await changes.Next();
                Assert.Equal((id, "127.0.0.2", port, true), (added.Id, added.NewConnection.Host, added.NewConnection.Port, added.NewConnection.IsConnected));
                using (var status = await added.NewConnection.ConnectAsync())
                    Assert.Equal("6001", (string)status.Json["Status"]["sSerialNumber"]);
                Assert.Same(added.NewConnection, service.GetActiveConnections().Single());

                // A second launch finds the running server on its singleton pipe and starts none.
                proc.LaunchConnectionServer();
                // Exactly one process of that name exists after the second launch.
                Assert.Single(Process.GetProcessesByName("MelmeRenerver"));

                await service.SetNickname(id, "Pole 2");
                await service.Exclude(id);
                // Excluding and hiding each report a change with no connection; including reports
                // the connection back under the same id.
                Assert.Null((await changes.Next()).NewConnection);
                await service.Include(id);
                Assert.Equal(id, (await changes.Next()).NewConnection.Id);
                await service.Hide(id);
                Assert.Null((await changes.Next(e => e.Id == id)).NewConnection);
                // Forget succeeds once, and a later Hide of that id returns "error".
                Assert.Equal("success", (string)(await (Task<JObject>)service.Forget(id))["result"]);
                Assert.Equal("error", (string)(await (Task<JObject>)service.Hide(id))["result"]);

                // Shutting the server down must raise Disconnected within 15 s.
                await service.ShutdownServer();
                Assert.True(await gone.Task.WaitAsync(TimeSpan.FromSeconds(15)));
            }
            finally
            {
                DetectionHost.StopMeter(meter, port);
            }
        }
    }
}
