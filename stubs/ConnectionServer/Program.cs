// Stand-in for the connection server program "MelmeRenerver" that BrireTo.SDK.BraviRa starts through
// LDProcessService.LaunchConnectionServer and talks to through ConnectionService. It is a plain
// stand-in: it does not run the project's monitors and never talks to a meter; it keeps the hosts
// it is given in memory and answers from that state.
//
// Started as:   MelmeRenerver <parentPid> [app args...] [--connport <port>]
//   <parentPid>  first argument, as LDProcessService passes it; the server exits when every parent
//                (this one, and those that announce themselves on the singleton pipe) has exited.
//   --connport   the TCP port of the channel. The code names no port, so it is taken from this
//                argument, which reaches the server among the app's own arguments. The server
//                listens on 127.0.0.1; the app dials it (JsonTcpClient(host, port, ...)). Without
//                the argument it listens on a free port. Either way it prints
//                "MelmeRenerver listening on 127.0.0.1:<port>" on stdout.
// Singleton:    named pipe "MelmeRenerver_singleton": reads "parent:<pid>", answers one line,
//               "closing" while shutting down, else "running".
// Channel:      JSON object text + one 0x03 byte each way; requests carry "__msgId__" and are
//               answered with "__msgResId__"; notices ("added", "removed", "full": arrays of
//               Connection JSON) carry the server's own "__msgId__".
// Exits on "shutdown", when its parents have exited, and when the last channel closes (unless
// the app said "restarting", then it waits up to 30 s for a new parent).

using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.IO.Pipes;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Threading;
using System.Threading.Tasks;

namespace BrireTo.Stubs.ConnectionServer
{
    /// <summary>A host the server monitors.</summary>
    internal class Item
    {
        public int Id, Project, AutoDownload;
        public string Host, Nickname, PushedNickname;
        public ushort Port;
        public bool? Secure;
        public bool Fixed, Hidden, Excluded, Connected, AutoDelete;

        public bool Shown => !Hidden && !Excluded;

        /// <summary>The [DataMember] names of BrireTo.SDK.BraviRa's Connection; the rest keep Connection's defaults.</summary>
        public JObject ToConnectionJson()
        {
            bool secure = Secure == true;
            return new JObject
            {
                { "ConnectionType", "TCP" }, { "Id", Id }, { "Host", Host }, { "Port", Port },
                { "TcpHost", Host }, { "TcpPort", Port }, { "Protocol", secure ? "https" : "http" },
                { "UseSecureComm", secure }, { "IsSslCapable", secure }, { "IsSecure", secure },
                { "UseDefaultPort", Port == (secure ? 443 : 80) }, { "IsConnected", Connected }
            };
        }
    }

    /// <summary>One app connected on the channel.</summary>
    internal class Channel
    {
        private readonly object _writeLock = new object();
        private uint _msgId;
        public TcpClient Tcp;

        public void Write(JObject msg)
        {
            var text = new StringWriter();
            using (var w = new JsonTextWriter(text) { StringEscapeHandling = StringEscapeHandling.EscapeNonAscii })
                msg.WriteTo(w);
            byte[] bytes = Encoding.ASCII.GetBytes(text + "\u0003");
            lock (_writeLock)
                Tcp.GetStream().Write(bytes, 0, bytes.Length);
        }

        public void Notice(string key, IEnumerable<Item> items)
        {
            lock (_writeLock)
                Write(new JObject { { key, new JArray(items.Select(i => i.ToConnectionJson())) }, { "__msgId__", _msgId++ } });
        }
    }

    internal static class Program
    {
        private static readonly List<Item> _items = new List<Item>();
        private static readonly List<Channel> _channels = new List<Channel>();
        private static readonly HashSet<int> _parents = new HashSet<int>();
        private static readonly SemaphoreSlim _handling = new SemaphoreSlim(1);
        private static int _nextId = 1;
        private static bool _closing, _restarting, _autoDownload = true, _hadChannel;
        private static DateTime _restartDeadline;
        private static NamedPipeServerStream _pipe;

        private static int Main(string[] args)
        {
            if (args.Length == 0 || !int.TryParse(args[0], out int parent))
            {
                Console.Error.WriteLine("usage: MelmeRenerver <parentPid> [app args...] [--connport <port>]");
                return 2;
            }
            _parents.Add(parent);
            int at = Array.FindIndex(args, a => a.ToLower() == "--connport");
            int port = at >= 0 && at + 1 < args.Length ? int.Parse(args[at + 1]) : 0;

            var listener = new TcpListener(IPAddress.Loopback, port);
            listener.Start();
            Console.WriteLine($"MelmeRenerver listening on 127.0.0.1:{((IPEndPoint)listener.LocalEndpoint).Port}");
            _ = Task.Run(PipeLoop);
            _ = Task.Run(() => AcceptLoop(listener));

            while (true)
            {
                Thread.Sleep(500);
                lock (_parents)
                {
                    _parents.RemoveWhere(pid => !IsAlive(pid));
                    if (_parents.Count == 0 && (!_restarting || DateTime.UtcNow > _restartDeadline))
                        Exit("parent process exited");
                }
            }
        }

        private static bool IsAlive(int pid)
        {
            try { using (var p = Process.GetProcessById(pid)) return !p.HasExited; }
            catch (ArgumentException) { return false; }
        }

        private static void Exit(string why)
        {
            Console.WriteLine("MelmeRenerver exiting: " + why);
            _closing = true;
            try { _pipe?.Dispose(); } catch { }
            lock (_channels)
                foreach (var ch in _channels)
                    ch.Tcp.Close();
            Environment.Exit(0);
        }

        private static async Task PipeLoop()
        {
            while (true)
            {
                try
                {
                    using (_pipe = new NamedPipeServerStream("MelmeRenerver_singleton", PipeDirection.InOut, 1))
                    {
                        await _pipe.WaitForConnectionAsync();
                        var reader = new StreamReader(_pipe);
                        var writer = new StreamWriter(_pipe);
                        string line = await reader.ReadLineAsync();
                        if (!_closing && line != null && line.StartsWith("parent:") && int.TryParse(line.Substring(7), out int pid))
                            lock (_parents) { _parents.Add(pid); _restarting = false; }
                        await writer.WriteLineAsync(_closing ? "closing" : "running");
                        await writer.FlushAsync();
                    }
                }
                catch (Exception e) when (!_closing)
                {
                    Console.WriteLine("singleton pipe: " + e.Message);
                    await Task.Delay(500);
                }
            }
        }

        private static async Task AcceptLoop(TcpListener listener)
        {
            while (true)
            {
                var ch = new Channel { Tcp = await listener.AcceptTcpClientAsync() };
                ch.Tcp.NoDelay = true;
                lock (_channels) { _channels.Add(ch); _hadChannel = true; }
                _ = Task.Run(() => ReadLoop(ch));
            }
        }

        private static async Task ReadLoop(Channel ch)
        {
            var buffer = new byte[4096];
            var pending = new List<byte>();
            try
            {
                int n;
                while ((n = await ch.Tcp.GetStream().ReadAsync(buffer, 0, buffer.Length)) > 0)
                {
                    pending.AddRange(buffer.Take(n));
                    int end;
                    while ((end = pending.IndexOf(3)) >= 0)
                    {
                        string text = Encoding.UTF8.GetString(pending.GetRange(0, end).ToArray());
                        pending.RemoveRange(0, end + 1);
                        if (!string.IsNullOrWhiteSpace(text))
                            await Handle(ch, JObject.Parse(text));
                    }
                }
            }
            catch (Exception e)
            {
                Console.WriteLine("channel: " + e.Message);
            }
            lock (_channels)
            {
                _channels.Remove(ch);
                if (_hadChannel && _channels.Count == 0 && !_restarting)
                    Exit("channel closed");
            }
        }

        private static async Task Handle(Channel ch, JObject msg)
        {
            // The app's answer to one of our notices.
            if (msg.ContainsKey("__msgResId__"))
                return;
            string cmd = (string)msg["cmd"];
            if (cmd != "ping")
                Console.WriteLine("cmd: " + msg.ToString(Formatting.None));
            await _handling.WaitAsync();
            try
            {
                var reply = new JObject { { "result", "success" } };
                var after = new List<Action>();
                Item item = msg["id"] == null ? null : _items.FirstOrDefault(i => i.Id == (int)msg["id"]);
                switch (cmd)
                {
                    case "ping":
                        reply = new JObject { { "cmd", "pong" } };
                        break;
                    case "addHost":
                        string host = (string)msg["host"];
                        ushort port = (ushort)msg["port"];
                        item = _items.FirstOrDefault(i => i.Host == host && i.Port == port);
                        if (item == null)
                            _items.Add(item = new Item { Id = _nextId++, Host = host, Port = port });
                        item.Secure = (bool?)msg["secure"];
                        item.Project = (int?)msg["parent"] ?? 0;
                        item.Fixed = (bool?)msg["fixed"] ?? false;
                        item.Nickname = (string)msg["nickname"];
                        reply = new JObject { { "newId", item.Id } };
                        after.Add(() => { item.Connected = Probe(item); Broadcast("added", item); });
                        break;
                    case "forgetItem":
                        if (item == null) break;
                        _items.Remove(item);
                        after.Add(() => Broadcast("removed", item));
                        break;
                    case "hide":
                    case "unhide":
                        if (item == null) break;
                        bool wasShown = item.Shown;
                        item.Hidden = cmd == "hide";
                        if (wasShown != item.Shown)
                            after.Add(() => Broadcast(item.Shown ? "added" : "removed", item));
                        break;
                    case "include":
                    case "exclude":
                        foreach (var it in _items.Where(i => msg["ids"].Values<int>().Contains(i.Id)).ToList())
                        {
                            bool shown = it.Shown;
                            it.Excluded = cmd == "exclude";
                            if (shown != it.Shown)
                                after.Add(() => Broadcast(it.Shown ? "added" : "removed", it));
                        }
                        break;
                    case "nicknameItem":
                        if (item != null) item.Nickname = (string)msg["nickname"];
                        break;
                    case "move":
                        if (item == null) break;
                        item.Project = (int)msg["proj"];
                        _items.Remove(item);
                        int target = _items.FindIndex(i => i.Id == (int)msg["target"]);
                        _items.Insert(target < 0 ? _items.Count : target, item);
                        break;
                    case "changeTcpSettings":
                        if (item == null) break;
                        item.Host = (string)msg["host"];
                        item.Port = (ushort)msg["port"];
                        item.Secure = (bool?)msg["secure"];
                        item.Fixed = (bool)msg["fixed"];
                        after.Add(() => { item.Connected = Probe(item); if (item.Shown) Broadcast("added", item); });
                        break;
                    case "setAutoDownload":
                        if (item == null) break;
                        item.AutoDownload = (int)msg["autoDownload"];
                        item.AutoDelete = (bool)msg["autoDelete"];
                        break;
                    case "includeForAutoDownload":
                    case "excludeForAutoDownload":
                        _autoDownload = cmd == "includeForAutoDownload";
                        reply["autoDownload"] = _autoDownload;
                        break;
                    case "SettingsPushed":
                        // The nickname counts as pushed once per change, to a connected fixed site.
                        bool res = item != null && item.Fixed && item.Connected && !string.IsNullOrEmpty(item.Nickname) && item.PushedNickname != item.Nickname;
                        if (res) item.PushedNickname = item.Nickname;
                        reply = new JObject { { "res", res } };
                        break;
                    case "refreshMeters":
                        after.Add(() => { foreach (var it in _items.Where(i => i.Shown)) it.Connected = Probe(it); ch.Notice("full", _items.Where(i => i.Shown)); });
                        break;
                    case "resend":
                        after.Add(() => ch.Notice("full", _items.Where(i => i.Shown)));
                        break;
                    case "newFiles":
                        reply["key"] = (string)msg["key"];
                        break;
                    case "queryudp":
                        reply = new JObject { { "result", "error" }, { "msg", "this stand-in does no UDP discovery" } };
                        break;
                    case "restarting":
                        lock (_parents) { _restarting = true; _restartDeadline = DateTime.UtcNow.AddSeconds(30); }
                        break;
                    case "shutdown":
                        _closing = true;
                        after.Add(() => Exit("shutdown"));
                        break;
                    default:
                        reply = new JObject { { "result", "error" }, { "msg", "unknown command " + cmd } };
                        break;
                }
                if (msg["id"] != null && item == null && reply.ContainsKey("result"))
                    reply = new JObject { { "result", "error" }, { "msg", "unknown id " + msg["id"] } };
                if (msg["__msgId__"] != null)
                {
                    reply["__msgResId__"] = msg["__msgId__"];
                    ch.Write(reply);
                }
                foreach (var action in after)
                    action();
            }
            finally
            {
                _handling.Release();
            }
        }

        private static void Broadcast(string key, Item item)
        {
            List<Channel> channels;
            lock (_channels) channels = _channels.ToList();
            foreach (var ch in channels)
            {
                try { ch.Notice(key, new[] { item }); }
                catch (Exception e) { Console.WriteLine("notice: " + e.Message); }
            }
        }

        /// <summary>Whether something answers on the host's port (1 s at most).</summary>
        private static bool Probe(Item item)
        {
            try
            {
                using (var tcp = new TcpClient())
                    return tcp.ConnectAsync(item.Host, item.Port).Wait(1000) && tcp.Connected;
            }
            catch (Exception)
            {
                return false;
            }
        }
    }
}
