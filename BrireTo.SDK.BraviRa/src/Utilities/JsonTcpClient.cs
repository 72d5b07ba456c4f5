/*
 * Carries JSON objects over one TCP socket, each sent as compact UTF-8 JSON followed by a 0x03
 * byte that ends the frame. A background ListenLoop polls the socket, splits incoming bytes into
 * frames and creates the writer that Send waits for. Each outgoing request gets a numeric
 * __msgId__ and a TaskCompletionSource stored in _awaitingResponse, and a reply carrying that
 * number in __msgResId__ completes the task. Incoming requests go to the Received handler, whose
 * result is sent back tagged with the request's id.
 */
using BrireTo.SDK.LorvaDex.Core;
using BrireTo.SDK.LorvaDex.Interface;
using BrireTo.SDK.LorvaDex.Utilities;
using BrireTo.SDK.BraviRa.Interface;
using Newtonsoft.Json.Linq;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net.Sockets;
using System.Text;
using System.Threading.Tasks;

namespace BrireTo.SDK.BraviRa.Utilities
{
    public class JsonTcpClient : ILDMessageChannel<JObject>
    {
        /// <summary>
        /// Completes once the socket connects or the connection attempts run out; ListenLoop and
        /// Send both await it before touching the stream.
        /// </summary>
        public Task Initialization { get; private set; }

        public LogType Logging { get; set; }

        private uint _msgIdCounter = 0;
        /// <summary>
        /// Pending requests by id. An entry is removed when its matching reply arrives, and a reply
        /// with an unknown id is ignored.
        /// </summary>
        private Dictionary<uint, TaskCompletionSource<JObject>> _awaitingResponse =
            new Dictionary<uint, TaskCompletionSource<JObject>>();

        /// <summary>
        /// Serializes writes to _writer across concurrent Send calls and Dispose, so frames do not
        /// interleave and the writer is not closed in the middle of a write.
        /// </summary>
        private object _lock = new object();

        /// <summary>
        /// When false, ListenLoop leaves received bytes in the socket and only idles and pings.
        /// </summary>
        public bool Listening { get; set; }

        /// <summary>
        /// Handles messages received by the class
        /// </summary>
        public event ChannelMessageHandler<JObject> Received;

        public event EventHandler Disconnected;

        // Only client side keeps the connection alive.
        private const int PING_CYCLE_MAX = 20;

        private TcpClient _client;
        private StreamWriter _writer;

        /// <summary>
        /// Holds bytes that have arrived but are not yet followed by a 0x03 delimiter; a frame
        /// split across reads waits here until its end arrives.
        /// </summary>
        private List<byte> _rtxBuffer = new List<byte>();

        /// <summary>
        /// True only for the outgoing-connection constructor, so only that side sends keep-alive
        /// pings.
        /// </summary>
        private bool _doPings;

        /// <summary>
        /// Wraps a socket that a server has already accepted: there is no connect step and no
        /// pinging, and incoming messages are processed right away.
        /// </summary>
        public JsonTcpClient(TcpClient client, LogType logType = LogType.None)
        {
            Logging = logType;

            _client = client;
            _client.NoDelay = true;

            Initialization = Task.CompletedTask;
            _ = Task.Run(() => ListenLoop());

            Listening = true;
        }

        /// <summary>
        /// Opens an outgoing connection to host:port once initWaiter completes. Pass listening as
        /// true to have incoming replies and requests read from the socket.
        /// </summary>
        public JsonTcpClient(string host, int port, Task initWaiter, bool listening = false, LogType logType = LogType.None)
        {
            Logging = logType;

            _doPings = true;

            _client = new TcpClient
            {
                NoDelay = true
            };

            Initialization = Initialize(host, port, initWaiter);

            _ = Task.Run(() => ListenLoop());

            Listening = listening;
        }

        /// <summary>
        /// Makes up to 20 connect attempts with a 250 ms pause after each failure. It finishes
        /// without throwing even if none succeeds, and callers find that out through
        /// _client.Connected.
        /// </summary>
        private Task Initialize(string host, int port, Task initWaiter = null)
        {
            return Task.Run(async () =>
            {
                int tries = PING_CYCLE_MAX;

                if (initWaiter != null)
                {
                    await initWaiter;
                }

                while (tries > 0 && _client?.Connected == false)
                {
                    try
                    {
                        await _client.ConnectAsync(host, port);
                    }
                    catch (Exception e)
                    {
                        Console.WriteLine(e.Message);
                    }

                    if (!_client.Connected)
                    {
                        tries--;
                        await Task.Delay(250);
                    }
                }
            });
        }

        /// <summary>
        /// Runs for the life of the socket: it waits for Initialization, owns the writer that Send
        /// uses, and reads frames whenever data is available.
        /// </summary>
        private async Task ListenLoop()
        {
            try
            {
                LogFileStd.WriteLog(() => "Init: Start of communication channel loop", Logging);

                await Initialization;

                LogFileStd.WriteLog(() => "Init: Communication channel init complete", Logging);

#pragma warning disable CA2000 // Don't check for ' should dispose WriteStream ' because it will be disposed at the end of the listen loop regardless of exceptions thrown
                var readStream = _client.GetStream();
                // A read that finds no data fails after 10 ms instead of blocking the loop.
                readStream.ReadTimeout = 10;
#pragma warning restore CA2000 // Don't check for ' should dispose WriteStream ' because it will be disposed at the end of the listen loop regardless of exceptions thrown

                // Disposing the writer when the loop ends also closes the network stream. Send
                // polls until this field is set, so no frame is written before the loop has
                // started.
                using (_writer = new StreamWriter(readStream))
                {
                    int cycle = 0;

                    while (_client != null && _client.Connected)
                    {
                        if (_client.Available > 0 && Listening)
                        {
                            cycle = 0;
                            await ReadMessageFromClient(readStream);
                        }
                        else
                        {
                            // Each idle pass waits 50 ms and increments cycle. A ping goes out on
                            // the pass after cycle reaches 21, so about every 22 idle passes,
                            // roughly 1.1 s plus loop overhead, and any received data resets the
                            // count.
                            if (_doPings)
                            {
                                if (cycle > PING_CYCLE_MAX)
                                {
                                    cycle = 0;

                                    var pingMsg =
                                        new JObject() { { "cmd", "ping" } };

                                    _ = Send(pingMsg);
                                }
                                else
                                {
                                    cycle++;
                                }
                            }

                            await Task.Delay(50);
                        }
                    }

                    // Dispose sets _client to null, so Disconnected is raised only when the socket
                    // drops by itself, not after disposal.
                    if (_client != null && !_client.Connected)
                    {
                        LogFileStd.WriteLog(() => "Init: Communication channel disconnected , notifying observers", Logging);
                        Disconnected?.Invoke(this, new EventArgs());
                    }
                }
            }
            catch (Exception)
            {
            }
        }

        /// <summary>
        /// Reads at most 1024 bytes per call, then handles every complete frame now in _rtxBuffer;
        /// leftover bytes stay for the next call.
        /// </summary>
        private async Task ReadMessageFromClient(NetworkStream stream)
        {
            try
            {
                var ending = 0;
                byte[] singlePacketBuffer = new byte[1024];

                var length = stream.Read(singlePacketBuffer, 0, Math.Min(_client.Available, singlePacketBuffer.Length));
                string msgStr = null;
                JObject msgJON = null;

                _rtxBuffer.AddRange(singlePacketBuffer.Take(length));
                do
                {
                    ending = _rtxBuffer.IndexOf((byte)3);

                    if (ending > 0)
                    {
                        ParseWholeMessage(ending, out msgStr, out msgJON);
                        await ProcessMessageFromClient(msgJON);
                    }
                }
                while (ending > 0);
            }
            catch (Exception e)
            {
                Console.WriteLine(e.Message);

                string replyMsg = e.Message; 

                // Any read, parse or handling error sends the peer a resend request carrying the
                // exception message. The bytes of a frame that failed to parse have already been
                // removed from _rtxBuffer.
                var resend = new JObject()
                {
                    { "cmd", "resend" },
                    { "cause", "failed transmission" },
                    { "msg", replyMsg }
                };

                _ = Send(resend);
            }
        }

        /// <summary>
        /// Splits off the first frame; e.g. a buffer holding 'a', 'b', 0x03, 'c' with ending 2
        /// copies the two bytes "ab", removes three bytes including the delimiter, and leaves 'c'.
        /// </summary>
        private void ParseWholeMessage(int ending, out string msgStr, out JObject message)
        {
            // Parse out the whole message
            var messageArr = new byte[ending];
            _rtxBuffer.CopyTo(0, messageArr, 0, ending);
            // Remove from received buffer
            _rtxBuffer.RemoveRange(0, ending + 1); // ReceviedBuffer is updated here

            // Turn message into string
            var msg = Encoding.UTF8.GetString(messageArr);
            msgStr = msg;

            LogFileStd.WriteLog(() => "Got: " + msg, Logging);

            // Process message
            message = JObject.Parse(msgStr);
        }

        /// <summary>
        /// A reply (it has __msgResId__) completes a pending Send. A request (it has __msgId__)
        /// goes to Received, and if a handler is attached its result is sent back. A message with
        /// neither key is dropped.
        /// </summary>
        private async Task ProcessMessageFromClient(JObject message)
        {
            if (message.ContainsKey("__msgResId__"))
            {
                ProcessMessageAsResponse(message);
            }
            else if (message.TryGetValue("__msgId__", out JToken id))
            {
                var messageId = (int)id;   

                var handling = Received?.Invoke(this, message);

                if (handling != null)
                {
                    var response = await handling;
                    SendResponseToClient(messageId, response);
                }
            }
        }

        /// <summary>
        /// A null handler result still gets a reply, an empty object carrying only the id, so the
        /// sender's task completes.
        /// </summary>
        private void SendResponseToClient(int messageId, JObject response)
        {
            if (response == null)
            {
                response = new JObject();
            }

            response.Add("__msgResId__", messageId);
            _ = Send(response);
        }

        private void ProcessMessageAsResponse(JObject message)
        {
            var responseId = (uint)message["__msgResId__"];

            TaskCompletionSource<JObject> tcs;
            bool found;

            lock (_awaitingResponse)
            {
                found = _awaitingResponse.Remove(responseId, out tcs);
            }

            if (found)
            {
                tcs.SetResult(message);
            }
        }

        /// <summary>
        /// For a request, returns the peer's reply. For a reply (the message already has
        /// __msgResId__), returns {"send":"succesful"} once written, or {"send":"failed"} if the
        /// client was disposed while waiting. Throws ConnectionClosedException when the socket is
        /// not connected, and a write error faults the returned task.
        /// </summary>
        public async Task<JObject> Send(JObject message)
        {
            bool respondWhenSent = false;

            var tcs = new TaskCompletionSource<JObject>();

            if (message.ContainsKey("__msgResId__"))
            {
                respondWhenSent = true;
            }
            else
            {
                // The entry is registered before writing, so even a very fast reply finds it. Any
                // __msgId__ the caller supplied is replaced, which keeps ids unique on this
                // connection.
                lock (_awaitingResponse)
                {
                    // Add response call-back
                    _awaitingResponse.Add(_msgIdCounter, tcs);

                    // Ensure no existing
                    if (message.ContainsKey("__msgId__"))
                    {
                        message.Remove("__msgId__");
                    }

                    // Add message id to let the server know what we expect a response for
                    message.Add("__msgId__", _msgIdCounter++);

                    // Keeps ids within int range, because the receiving side casts them to int;
                    // e.g. once id 2147483647 is used the counter becomes 2147483648 and is reset
                    // to 0.
                    if (_msgIdCounter > int.MaxValue)
                    {
                        _msgIdCounter = 0;
                    }
                }
            }

            var msg = message.ToString(Newtonsoft.Json.Formatting.None);

            if (!msg.Contains("\"ping\"") && !msg.Contains("\"pong\""))
                LogFileStd.WriteLog(() => "Send: " + msg, Logging);

            await Initialization;

            if (_client?.Connected == true)
            {
                await Task.Run(async () =>
                {
                    while (_writer == null && _client?.Connected == true)
                    {
                        await Task.Delay(50);
                    }

                    if (_client != null)
                    {
                        lock (_lock)
                        {
                            try
                            {
                                _writer.Write(msg);

                                _writer.Write("\u0003");
                                _writer.Flush();

                                if (respondWhenSent)
                                {
                                    tcs.SetResult(new JObject()
                                    {
                                        { "send", "succesful" }
                                     });
                                }
                            }
                            catch (Exception e)
                            {
                                tcs.SetException(e);
                            }
                        }
                    }
                    else if (respondWhenSent)
                    {
                        tcs.SetResult(new JObject()
                        {
                            { "send", "failed" }
                        });
                    }
                });
            }
            else if (_client?.Connected == false)
            {
                throw new ConnectionClosedException();
            }

            return await tcs.Task;
        }

        #region IDisposable Support

        bool _isDisposed = false;

        /// <summary>
        /// Clean up class resources.
        /// </summary>
        ///
        /// <param name="disposing">Whether the class is currently
        /// being disposed as well as being finalized</param>
        ///
        protected virtual void Dispose(bool disposing)
        {
            if (!_isDisposed)
            {
                if (disposing)
                {
                    // Takes _lock so that a write in progress finishes first. Setting _client to
                    // null also ends ListenLoop without raising Disconnected.
                    lock (_lock)
                    {
                        _writer?.Close();

                        // dispose managed state (managed objects).
                        if (_client != null)
                        {
                            _client.Close();
                            _client.Dispose();
                            _client = null;
                        }
                    }
                }

                _isDisposed = true;
            }
        }

        /// <summary>
        /// Clean up class resources.
        /// </summary>
        public void Dispose()
        {
            Dispose(true);
        }

        #endregion IDisposable Support
    }
}
