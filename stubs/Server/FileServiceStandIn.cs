// Stands in for the file service's server: its HTTP API, its WebSocket at /api/subscribe and a
// control endpoint (/stub/...) through which a person or a test commands the connected agent.
using System;
using System.Collections.Generic;
using System.Collections.Specialized;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using WebSocketSharp.Server;

namespace WebAgent.Server
{
    public class FileServiceStandIn : IDisposable
    {
        private const string WebSocketPath = "/api/subscribe";
        private const string RestPrefix = "/api/ws/2";
        private const string DownloadPrefix = "/downloads/";
        private const int PacketSize = 2048;
        private const int SocketUnauthorized = 4401;

        private static readonly JsonSerializerSettings ParseSettings = new JsonSerializerSettings
        {
            DateParseHandling = DateParseHandling.None
        };

        private readonly StandInOptions _options;
        private readonly TokenStore _tokens;
        private readonly string _filesRoot;
        private readonly object _lock = new object();
        private readonly object _logLock = new object();
        private readonly Dictionary<Guid, Exchange> _exchanges = new Dictionary<Guid, Exchange>();
        private readonly List<JObject> _received = new List<JObject>();
        private readonly List<AgentSocket> _sessions = new List<AgentSocket>();
        private readonly List<KeyValuePair<Guid, string>> _devices = new List<KeyValuePair<Guid, string>>();
        private readonly List<Guid> _deletedDevices = new List<Guid>();
        private readonly ManualResetEventSlim _agentConnected = new ManualResetEventSlim(false);
        private AgentSocket _agent;
        private HttpServer _server;
        private bool _optedOut;

        public FileServiceStandIn(StandInOptions options)
        {
            _options = options ?? new StandInOptions();
            _tokens = new TokenStore(_options.TokenLifetime);
            if (!string.IsNullOrEmpty(_options.FilesFolder))
            {
                _filesRoot = Path.GetFullPath(_options.FilesFolder).TrimEnd(Path.DirectorySeparatorChar);
            }
            Port = _options.Port;
        }

        public int Port { get; private set; }

        /// <summary>
        /// http://127.0.0.1:{port}/, also the browserEndpoint of /api/meta/.
        /// </summary>
        public Uri BaseAddress
        {
            get { return new Uri("http://127.0.0.1:" + Port + "/"); }
        }

        public Uri WebSocketAddress
        {
            get { return new Uri("ws://127.0.0.1:" + Port + WebSocketPath); }
        }

        /// <summary>
        /// True while an agent whose wa.hello was accepted has its socket open.
        /// </summary>
        public bool IsAgentConnected
        {
            get
            {
                lock (_lock)
                {
                    return _agent != null && _agent.IsOpen;
                }
            }
        }

        /// <summary>
        /// The device of the connected agent, Guid.Empty when none.
        /// </summary>
        public Guid AgentDevice
        {
            get
            {
                lock (_lock)
                {
                    return _agent == null ? Guid.Empty : _agent.Device;
                }
            }
        }

        /// <summary>
        /// Set by GET /api/ws/2/fusion/optOut.
        /// </summary>
        public bool OptedOut
        {
            get
            {
                lock (_lock)
                {
                    return _optedOut;
                }
            }
        }

        /// <summary>
        /// Devices removed by DELETE /api/ws/2/providers/{id}, in order.
        /// </summary>
        public IList<Guid> DeletedDevices
        {
            get
            {
                lock (_lock)
                {
                    return _deletedDevices.ToList();
                }
            }
        }

        /// <summary>
        /// The messages the agent sent that are not replies to a Send: hello, share, shares,
        /// unshare, capabilities, device, item, itemdelete, goodbye, ping.
        /// </summary>
        public IList<JObject> Received
        {
            get
            {
                lock (_lock)
                {
                    return _received.ToList();
                }
            }
        }

        public void Start()
        {
            if (Port == 0)
            {
                Port = FindFreePort();
            }
            _server = new HttpServer(IPAddress.Loopback, Port);
            _server.Log.Output = (data, path) => WriteLog("websocket-sharp: " + data.Message);
            _server.AddWebSocketService<AgentSocket>(WebSocketPath, socket => socket.Owner = this);
            _server.OnGet += (sender, e) => HandleRequest(e);
            _server.OnPost += (sender, e) => HandleRequest(e);
            _server.OnDelete += (sender, e) => HandleRequest(e);
            _server.OnPut += (sender, e) => HandleRequest(e);
            _server.Start();
        }

        public void Stop()
        {
            if (_server != null)
            {
                _server.Stop();
                _server = null;
            }
        }

        public void Dispose()
        {
            Stop();
        }

        /// <summary>
        /// Waits until an agent's wa.hello has been accepted.
        /// </summary>
        public bool WaitForAgent(TimeSpan timeout)
        {
            return _agentConnected.Wait(timeout);
        }

        /// <summary>
        /// Sends a message (JSON with type, messageId, data; a missing messageId is generated) to the
        /// connected agent and, when wait is true, waits for its final reply. For wa.write a base64
        /// "content" field is taken out and sent as binary packets after the agent's wa.ready. With
        /// ack false the agent's binary packets for this message get no wa.ack. A message whose
        /// messageId belongs to a Send still running (e.g. wa.cancel) waits for that Send's replies.
        /// Throws InvalidOperationException when no agent is connected, and JsonException,
        /// FormatException or ArgumentException for a bad message.
        /// </summary>
        public SendResult Send(string messageJson, bool wait = true, bool ack = true, TimeSpan? timeout = null)
        {
            var message = ParseObject(messageJson);
            if (message == null)
            {
                throw new ArgumentException("The message is not a JSON object");
            }
            Guid messageId;
            var idText = (string)message["messageId"];
            if (string.IsNullOrEmpty(idText))
            {
                messageId = Guid.NewGuid();
            }
            else if (!Guid.TryParse(idText, out messageId))
            {
                throw new ArgumentException("messageId is not a guid");
            }
            message["messageId"] = messageId.ToString();

            var type = (string)message["type"];
            byte[] content = null;
            if (type == "wa.write" && message["content"] != null)
            {
                content = Convert.FromBase64String((string)message["content"] ?? string.Empty);
                message.Remove("content");
            }

            AgentSocket agent;
            Exchange exchange;
            lock (_lock)
            {
                agent = _agent;
                if (agent == null || !agent.IsOpen)
                {
                    throw new InvalidOperationException("No agent is connected");
                }
                if (!_exchanges.TryGetValue(messageId, out exchange) || exchange.Socket != agent || exchange.Done.IsSet)
                {
                    exchange = new Exchange(messageId, agent, ack, content);
                    _exchanges[messageId] = exchange;
                }
            }

            WriteLog("WS -> " + type + " " + messageId);
            agent.SendText(message.ToString(Formatting.None));
            if (wait)
            {
                exchange.Done.Wait(timeout ?? _options.ReplyTimeout);
            }
            return exchange.ToResult();
        }

        /// <summary>
        /// The replies collected so far for a message sent with Send, or null.
        /// </summary>
        public SendResult GetResult(Guid messageId)
        {
            Exchange exchange;
            lock (_lock)
            {
                _exchanges.TryGetValue(messageId, out exchange);
            }
            return exchange == null ? null : exchange.ToResult();
        }

        /// <summary>
        /// Waits for the first received message (see Received) of the given type.
        /// </summary>
        public JObject WaitForReceived(string type, TimeSpan timeout)
        {
            return WaitForReceived(message => (string)message["type"] == type, timeout);
        }

        public JObject WaitForReceived(Func<JObject, bool> match, TimeSpan timeout)
        {
            var deadline = DateTime.UtcNow + timeout;
            lock (_lock)
            {
                while (true)
                {
                    var found = _received.FirstOrDefault(match);
                    var remaining = deadline - DateTime.UtcNow;
                    if (found != null || remaining <= TimeSpan.Zero)
                    {
                        return found;
                    }
                    Monitor.Wait(_lock, remaining);
                }
            }
        }

        public void ClearReceived()
        {
            lock (_lock)
            {
                _received.Clear();
            }
        }

        /// <summary>
        /// Closes the connected agent's socket with the given code (e.g. 4401, 4403, 4408, 4500,
        /// 4605); false when no agent is connected.
        /// </summary>
        public bool Close(ushort code)
        {
            AgentSocket agent;
            lock (_lock)
            {
                agent = _agent;
            }
            if (agent == null || !agent.IsOpen)
            {
                return false;
            }
            WriteLog("WS close " + code);
            agent.CloseWith(code, "Closed by the stand-in");
            return true;
        }

        /// <summary>
        /// A refresh token as a sign-in would give, for a test to store in the agent's credential
        /// store.
        /// </summary>
        public string IssueRefreshToken()
        {
            return _tokens.IssueRefreshToken();
        }

        public string IssueAccessToken()
        {
            return _tokens.IssueAccessToken();
        }

        /// <summary>
        /// Makes every issued access token invalid, as when they expire.
        /// </summary>
        public void RevokeAccessTokens()
        {
            _tokens.RevokeAccessTokens();
        }

        /// <summary>
        /// Makes every issued refresh token invalid, as when the user signs out elsewhere.
        /// </summary>
        public void RevokeRefreshTokens()
        {
            _tokens.RevokeRefreshTokens();
        }

        internal void OnAgentText(AgentSocket socket, string text)
        {
            JObject message;
            try
            {
                message = ParseObject(text);
            }
            catch (JsonException)
            {
                message = null;
            }
            if (message == null)
            {
                WriteLog("WS <- unreadable message: " + text);
                return;
            }
            var type = (string)message["type"];
            Guid messageId;
            Guid.TryParse((string)message["messageId"], out messageId);

            if (type == "wa.hello")
            {
                WriteLog("WS <- " + type + " " + messageId);
                OnHello(socket, message, messageId);
                return;
            }

            Exchange exchange;
            lock (_lock)
            {
                _exchanges.TryGetValue(messageId, out exchange);
            }
            if (type != "wa.ack")
            {
                WriteLog("WS <- " + type + " " + messageId);
            }
            if (exchange != null)
            {
                if (type == "wa.ack")
                {
                    exchange.WriteWindow.Release();
                }
                if (exchange.AddReply(message))
                {
                    Task.Run(() => SendContent(exchange));
                }
            }
            else
            {
                AddReceived(message);
            }
        }

        internal void OnAgentBinary(AgentSocket socket, byte[] frame)
        {
            // 4-byte little-endian packet number, the messageId as 36 ASCII characters, the data.
            Guid messageId;
            if (frame.Length < 40 || !Guid.TryParse(Encoding.ASCII.GetString(frame, 4, 36), out messageId))
            {
                WriteLog("WS <- unreadable binary frame of " + frame.Length + " bytes");
                return;
            }
            var packet = (uint)(frame[0] | frame[1] << 8 | frame[2] << 16 | frame[3] << 24);
            var data = new byte[frame.Length - 40];
            Buffer.BlockCopy(frame, 40, data, 0, data.Length);

            Exchange exchange;
            lock (_lock)
            {
                _exchanges.TryGetValue(messageId, out exchange);
            }
            if (exchange != null)
            {
                exchange.AddPacket(packet, data);
            }
            if (exchange == null || exchange.Ack)
            {
                var ack = new JObject
                {
                    { "type", "wa.ack" },
                    { "messageId", messageId.ToString() },
                    { "data", new JObject { { "packet", packet } } }
                };
                socket.SendText(ack.ToString(Formatting.None));
            }
        }

        internal void OnAgentClosed(AgentSocket socket, ushort code)
        {
            WriteLog("WS closed " + code);
            List<Exchange> abandoned;
            lock (_lock)
            {
                _sessions.Remove(socket);
                if (_agent == socket)
                {
                    _agent = null;
                    _agentConnected.Reset();
                }
                abandoned = _exchanges.Values.Where(exchange => exchange.Socket == socket).ToList();
            }
            foreach (var exchange in abandoned)
            {
                exchange.Abandon();
            }
        }

        private void OnHello(AgentSocket socket, JObject message, Guid messageId)
        {
            AddReceived(message);
            var data = message["data"] as JObject;
            var token = data == null ? null : (string)data.GetValue("token", StringComparison.OrdinalIgnoreCase);
            var deviceText = data == null ? null : (string)data.GetValue("device", StringComparison.OrdinalIgnoreCase);
            Guid device;
            if (!_tokens.IsAccessToken(token) || !Guid.TryParse(deviceText, out device))
            {
                WriteLog("WS hello refused: close " + SocketUnauthorized);
                socket.CloseWith(SocketUnauthorized, "Unauthorized");
                return;
            }

            socket.Device = device;
            var name = (string)data.GetValue("name", StringComparison.OrdinalIgnoreCase);
            lock (_lock)
            {
                _agent = socket;
                if (!_sessions.Contains(socket))
                {
                    _sessions.Add(socket);
                }
                _devices.RemoveAll(known => known.Key == device);
                _devices.Add(new KeyValuePair<Guid, string>(device, name));
            }
            var reply = new JObject
            {
                { "type", "wa.success" },
                { "messageId", messageId.ToString() },
                { "data", new JObject() }
            };
            socket.SendText(reply.ToString(Formatting.None));
            _agentConnected.Set();
        }

        private void AddReceived(JObject message)
        {
            lock (_lock)
            {
                _received.Add(message);
                Monitor.PulseAll(_lock);
            }
        }

        /// <summary>
        /// Sends a write's content in packets of 2048 bytes, at most 25 unacknowledged, then the
        /// empty end packet. Stops when the exchange ends (e.g. wa.error) or no ack comes in time.
        /// </summary>
        private void SendContent(Exchange exchange)
        {
            var content = exchange.Content;
            uint packet = 0;
            var offset = 0;
            while (offset < content.Length)
            {
                if (!WaitForWindow(exchange))
                {
                    WriteLog("WS write " + exchange.MessageId + " stopped at packet " + packet);
                    return;
                }
                var count = Math.Min(PacketSize, content.Length - offset);
                exchange.Socket.SendBinary(BuildFrame(exchange.MessageId, packet++, content, offset, count));
                offset += count;
            }
            exchange.Socket.SendBinary(BuildFrame(exchange.MessageId, packet, content, 0, 0));
        }

        private bool WaitForWindow(Exchange exchange)
        {
            var deadline = DateTime.UtcNow + _options.ReplyTimeout;
            while (!exchange.WriteWindow.Wait(100))
            {
                if (exchange.Done.IsSet || !exchange.Socket.IsOpen || DateTime.UtcNow > deadline)
                {
                    return false;
                }
            }
            return !exchange.Done.IsSet;
        }

        private static byte[] BuildFrame(Guid messageId, uint packet, byte[] data, int offset, int count)
        {
            var frame = new byte[40 + count];
            frame[0] = (byte)packet;
            frame[1] = (byte)(packet >> 8);
            frame[2] = (byte)(packet >> 16);
            frame[3] = (byte)(packet >> 24);
            Encoding.ASCII.GetBytes(messageId.ToString(), 0, 36, frame, 4);
            Buffer.BlockCopy(data, offset, frame, 40, count);
            return frame;
        }

        private void HandleRequest(HttpRequestEventArgs e)
        {
            var request = e.Request;
            try
            {
                var path = Uri.UnescapeDataString(request.Url.AbsolutePath);
                switch (request.HttpMethod)
                {
                    case "GET":
                        HandleGet(e, path);
                        break;
                    case "POST":
                        HandlePost(e, path);
                        break;
                    case "DELETE":
                        HandleDelete(e, path);
                        break;
                    default:
                        RespondJson(e, 405, new { code = 405 });
                        break;
                }
            }
            catch (Exception ex)
            {
                WriteLog("error: " + ex);
                try
                {
                    RespondJson(e, 500, new { code = 500, error = ex.Message });
                }
                catch (Exception)
                {
                    // The response was already sent.
                }
            }
            WriteLog(request.HttpMethod + " " + request.RawUrl + " " + e.Response.StatusCode);
        }

        private void HandleGet(HttpRequestEventArgs e, string path)
        {
            var query = e.Request.QueryString;
            if (path == "/api/meta/" || path == "/api/meta")
            {
                RespondJson(e, 200, new
                {
                    data = new
                    {
                        webSocketEndpoint = WebSocketAddress.ToString(),
                        browserEndpoint = BaseAddress.ToString()
                    }
                });
            }
            else if (path == "/api/auth")
            {
                if (query["response_type"] != "code")
                {
                    RespondPage(e, 400, "Sign-in refused", "response_type must be code.");
                    return;
                }
                var redirect = query["redirect_uri"];
                if (string.IsNullOrEmpty(redirect) || !redirect.StartsWith("/", StringComparison.Ordinal))
                {
                    redirect = "/api/code.html";
                }
                var location = redirect + (redirect.Contains("?") ? "&" : "?") + "code=" + _tokens.IssueCode();
                if (!string.IsNullOrEmpty(query["state"]))
                {
                    location += "&state=" + Uri.EscapeDataString(query["state"]);
                }
                e.Response.Redirect(new Uri(BaseAddress, location).ToString());
                e.Response.Close();
            }
            else if (path == "/api/code.html")
            {
                RespondPage(e, 200, "Signed in", "You are signed in. This window may close.");
            }
            else if (path == "/swCloudAgent/do/ping")
            {
                RespondJson(e, 200, new { status = "ok" });
            }
            else if (path == "/stub/received")
            {
                IList<JObject> received = Received;
                if (!string.IsNullOrEmpty(query["type"]))
                {
                    received = received.Where(message => (string)message["type"] == query["type"]).ToList();
                }
                if (query["clear"] == "true")
                {
                    ClearReceived();
                }
                Respond(e, 200, "application/json", Encoding.UTF8.GetBytes(new JArray(received).ToString(Formatting.None)));
            }
            else if (path == "/stub/status")
            {
                RespondJson(e, 200, new
                {
                    agentConnected = IsAgentConnected,
                    device = AgentDevice,
                    baseAddress = BaseAddress.ToString(),
                    webSocketEndpoint = WebSocketAddress.ToString()
                });
            }
            else if (path.StartsWith(DownloadPrefix, StringComparison.Ordinal))
            {
                var installer = _options.InstallerPath;
                if (!string.IsNullOrEmpty(installer) && File.Exists(installer)
                    && path.Substring(DownloadPrefix.Length) == Path.GetFileName(installer))
                {
                    RespondFile(e, installer);
                }
                else
                {
                    RespondJson(e, 404, new { code = 404 });
                }
            }
            else if (path.StartsWith(RestPrefix + "/agentVersion/", StringComparison.Ordinal))
            {
                // Asked before any sign-in, so it wants no token.
                if (string.IsNullOrEmpty(_options.LatestVersion))
                {
                    RespondJson(e, 404, new { code = 404 });
                    return;
                }
                string url = null;
                if (!string.IsNullOrEmpty(_options.InstallerPath))
                {
                    url = new Uri(BaseAddress, DownloadPrefix + Uri.EscapeDataString(Path.GetFileName(_options.InstallerPath))).ToString();
                }
                RespondJson(e, 200, new
                {
                    latestVer = _options.LatestVersion,
                    requiredVer = _options.RequiredVersion ?? "0.0",
                    url = url
                });
            }
            else if (path == RestPrefix || path.StartsWith(RestPrefix + "/", StringComparison.Ordinal))
            {
                if (Authorized(e))
                {
                    HandleRestGet(e, path.Substring(RestPrefix.Length));
                }
            }
            else
            {
                var text = "Path: " + path + "\nQuery: " + e.Request.Url.Query;
                RespondPage(e, 200, "WebAgent web interface", text);
            }
        }

        private void HandleRestGet(HttpRequestEventArgs e, string rest)
        {
            var segments = rest.Split(new[] { '/' }, StringSplitOptions.RemoveEmptyEntries);
            if (segments.Length == 0)
            {
                List<object> providers;
                lock (_lock)
                {
                    providers = _devices.Select(device => (object)new
                    {
                        id = ProviderId(device.Key),
                        name = device.Value,
                        online = _sessions.Any(session => session.Device == device.Key && session.IsOpen),
                        auth = new { valid = true }
                    }).ToList();
                }
                RespondJson(e, 200, new { data = providers });
            }
            else if (rest == "/fusion/status")
            {
                List<object> devices;
                lock (_lock)
                {
                    devices = _devices.Select(device => (object)new { deviceId = device.Key, authorized = !_optedOut }).ToList();
                }
                RespondJson(e, 200, new { data = devices });
            }
            else if (rest == "/fusion/optOut")
            {
                lock (_lock)
                {
                    _optedOut = true;
                }
                RespondJson(e, 200, new { code = 200 });
            }
            else if (segments[0] == "model")
            {
                var file = ParseEntry(segments.Skip(1).ToArray());
                if (file == null)
                {
                    RespondJson(e, 404, new { code = 404 });
                    return;
                }
                RespondJson(e, 200, new
                {
                    data = new
                    {
                        id = rest.Substring("/model".Length),
                        name = Path.GetFileName(file),
                        path = RelativePath(file),
                        size = new FileInfo(file).Length
                    }
                });
            }
            else if (segments.Length == 3 && segments[2] == "checkAuth" && ParseProvider(segments) != Guid.Empty)
            {
                var device = ParseProvider(segments);
                bool known;
                lock (_lock)
                {
                    known = _devices.Any(entry => entry.Key == device);
                }
                if (known)
                {
                    RespondJson(e, 200, new { authInfo = new { valid = true } });
                }
                else
                {
                    RespondJson(e, 404, new { code = 404 });
                }
            }
            else
            {
                var file = ParseEntry(segments);
                if (file == null)
                {
                    RespondJson(e, 404, new { code = 404 });
                    return;
                }
                RespondFile(e, file);
            }
        }

        private void HandlePost(HttpRequestEventArgs e, string path)
        {
            var query = e.Request.QueryString;
            if (path == "/api/token")
            {
                HandleToken(e, ReadForm(e));
            }
            else if (path == "/api/revoke")
            {
                var form = ReadForm(e);
                if (Authorized(e))
                {
                    _tokens.Revoke(form["token"]);
                    RespondJson(e, 200, new { code = 200 });
                }
            }
            else if (path == RestPrefix + "/entryDsn" || path == RestPrefix + "/entryDsn/thumbnail")
            {
                var form = ReadForm(e);
                if (Authorized(e))
                {
                    HandleEntryDsn(e, form, path.EndsWith("/thumbnail", StringComparison.Ordinal));
                }
            }
            else if (path == "/stub/send")
            {
                HandleStubSend(e, query);
            }
            else if (path == "/stub/close")
            {
                ushort code;
                if (!ushort.TryParse(query["code"], out code) || code < 1000 || code > 4999)
                {
                    RespondJson(e, 400, new { error = "code must be a number from 1000 to 4999" });
                }
                else if (Close(code))
                {
                    RespondJson(e, 200, new { closed = true, code = code });
                }
                else
                {
                    RespondJson(e, 409, new { error = "No agent is connected" });
                }
            }
            else if (path == "/stub/token")
            {
                RespondJson(e, 200, new { refresh_token = IssueRefreshToken(), access_token = IssueAccessToken() });
            }
            else
            {
                RespondJson(e, 404, new { code = 404 });
            }
        }

        private void HandleDelete(HttpRequestEventArgs e, string path)
        {
            if (path.StartsWith(RestPrefix + "/", StringComparison.Ordinal))
            {
                if (!Authorized(e))
                {
                    return;
                }
                var segments = path.Substring(RestPrefix.Length).Split(new[] { '/' }, StringSplitOptions.RemoveEmptyEntries);
                var device = segments.Length == 2 ? ParseProvider(segments) : Guid.Empty;
                if (device != Guid.Empty)
                {
                    lock (_lock)
                    {
                        _devices.RemoveAll(known => known.Key == device);
                        _deletedDevices.Add(device);
                    }
                    RespondJson(e, 200, new { code = 200 });
                    return;
                }
            }
            RespondJson(e, 404, new { code = 404 });
        }

        private void HandleToken(HttpRequestEventArgs e, NameValueCollection form)
        {
            string refreshToken = null;
            var grantType = form["grant_type"];
            if (grantType == "authorization_code" && _tokens.RedeemCode(form["code"]))
            {
                refreshToken = _tokens.IssueRefreshToken();
            }
            else if (grantType == "refresh_token" && _tokens.IsRefreshToken(form["refresh_token"]))
            {
                refreshToken = form["refresh_token"];
            }
            if (refreshToken == null)
            {
                RespondJson(e, 401, new { error = "invalid_grant" });
                return;
            }
            RespondJson(e, 200, new
            {
                access_token = _tokens.IssueAccessToken(),
                refresh_token = refreshToken,
                expires_in = _tokens.Lifetime,
                token_type = "bearer"
            });
        }

        private void HandleEntryDsn(HttpRequestEventArgs e, NameValueCollection form, bool thumbnail)
        {
            Guid device;
            if (!Guid.TryParse((form["deviceId"] ?? string.Empty).TrimStart('/'), out device))
            {
                RespondJson(e, thumbnail ? 400 : 200, new { code = 400 });
                return;
            }
            var fullPath = form["fullPath"];
            if (string.IsNullOrEmpty(fullPath))
            {
                if (thumbnail)
                {
                    RespondJson(e, 400, new { code = 400 });
                }
                else
                {
                    RespondJson(e, 200, new { code = 200, id = ProviderId(device) });
                }
                return;
            }
            var file = ResolveFile(fullPath);
            if (file == null)
            {
                RespondJson(e, thumbnail ? 404 : 200, new { code = 404 });
            }
            else if (thumbnail)
            {
                RespondFile(e, file);
            }
            else
            {
                var id = ProviderId(device) + "/entries/" + ToHex(Encoding.UTF8.GetBytes(RelativePath(file)));
                RespondJson(e, 200, new { code = 200, id = id });
            }
        }

        private void HandleStubSend(HttpRequestEventArgs e, NameValueCollection query)
        {
            string body;
            using (var reader = new StreamReader(e.Request.InputStream, Encoding.UTF8))
            {
                body = reader.ReadToEnd();
            }
            TimeSpan? timeout = null;
            int seconds;
            if (int.TryParse(query["timeout"], out seconds))
            {
                timeout = TimeSpan.FromSeconds(seconds);
            }
            SendResult result;
            try
            {
                result = Send(body, query["wait"] != "false", query["ack"] != "false", timeout);
            }
            catch (InvalidOperationException ex)
            {
                RespondJson(e, 409, new { error = ex.Message });
                return;
            }
            catch (Exception ex) when (ex is JsonException || ex is FormatException || ex is ArgumentException)
            {
                RespondJson(e, 400, new { error = ex.Message });
                return;
            }
            Respond(e, 200, "application/json", Encoding.UTF8.GetBytes(result.ToJson()));
        }

        /// <summary>
        /// Answers 401 itself when the request has no valid Bearer access token.
        /// </summary>
        private bool Authorized(HttpRequestEventArgs e)
        {
            var header = e.Request.Headers["Authorization"];
            const string scheme = "Bearer ";
            if (header != null && header.StartsWith(scheme, StringComparison.OrdinalIgnoreCase)
                && _tokens.IsAccessToken(header.Substring(scheme.Length).Trim()))
            {
                return true;
            }
            RespondJson(e, 401, new { code = 401, error = "invalid_token" });
            return false;
        }

        private static string ProviderId(Guid device)
        {
            return "/providers/" + Base32.EncodeText(device.ToString());
        }

        /// <summary>
        /// The device of ["providers", base32, ...], or Guid.Empty.
        /// </summary>
        private static Guid ParseProvider(string[] segments)
        {
            Guid device;
            if (segments.Length >= 2 && segments[0] == "providers"
                && Guid.TryParse(Base32.DecodeText(segments[1]) ?? string.Empty, out device))
            {
                return device;
            }
            return Guid.Empty;
        }

        /// <summary>
        /// The served file of ["providers", base32, "entries", hex], or null.
        /// </summary>
        private string ParseEntry(string[] segments)
        {
            if (segments.Length != 4 || segments[2] != "entries" || ParseProvider(segments) == Guid.Empty)
            {
                return null;
            }
            var bytes = FromHex(segments[3]);
            return bytes == null ? null : ResolveFile(Encoding.UTF8.GetString(bytes));
        }

        /// <summary>
        /// A file inside the served folder, from a path relative to it (either slash) or a full
        /// path inside it; null when there is no such file.
        /// </summary>
        private string ResolveFile(string fullPath)
        {
            if (_filesRoot == null || string.IsNullOrEmpty(fullPath))
            {
                return null;
            }
            var normalized = fullPath.Replace('\\', '/');
            var root = _filesRoot.Replace('\\', '/');
            var candidate = normalized.StartsWith(root + "/", StringComparison.Ordinal)
                ? normalized
                : Path.Combine(_filesRoot, normalized.TrimStart('/'));
            try
            {
                candidate = Path.GetFullPath(candidate);
            }
            catch (Exception)
            {
                return null;
            }
            if (!candidate.StartsWith(_filesRoot + Path.DirectorySeparatorChar, StringComparison.Ordinal))
            {
                return null;
            }
            return File.Exists(candidate) ? candidate : null;
        }

        private string RelativePath(string file)
        {
            return file.Substring(_filesRoot.Length + 1).Replace('\\', '/');
        }

        private static string ToHex(byte[] bytes)
        {
            return BitConverter.ToString(bytes).Replace("-", string.Empty).ToLowerInvariant();
        }

        private static byte[] FromHex(string hex)
        {
            if (hex.Length % 2 != 0)
            {
                return null;
            }
            var bytes = new byte[hex.Length / 2];
            for (var i = 0; i < bytes.Length; i++)
            {
                if (!byte.TryParse(hex.Substring(i * 2, 2), System.Globalization.NumberStyles.HexNumber, null, out bytes[i]))
                {
                    return null;
                }
            }
            return bytes;
        }

        private static JObject ParseObject(string json)
        {
            return JsonConvert.DeserializeObject<JObject>(json, ParseSettings);
        }

        /// <summary>
        /// Reads a form-encoded body (keys and values URL-decoded, '+' as space).
        /// </summary>
        private static NameValueCollection ReadForm(HttpRequestEventArgs e)
        {
            string body;
            using (var reader = new StreamReader(e.Request.InputStream, Encoding.UTF8))
            {
                body = reader.ReadToEnd();
            }
            var form = new NameValueCollection();
            foreach (var pair in body.Split(new[] { '&' }, StringSplitOptions.RemoveEmptyEntries))
            {
                var separator = pair.IndexOf('=');
                var key = separator < 0 ? pair : pair.Substring(0, separator);
                var value = separator < 0 ? string.Empty : pair.Substring(separator + 1);
                form.Add(WebUtility.UrlDecode(key), WebUtility.UrlDecode(value));
            }
            return form;
        }

        private static void RespondJson(HttpRequestEventArgs e, int status, object value)
        {
            Respond(e, status, "application/json", Encoding.UTF8.GetBytes(JsonConvert.SerializeObject(value)));
        }

        private static void RespondPage(HttpRequestEventArgs e, int status, string title, string text)
        {
            var html = "<!DOCTYPE html><html><head><meta charset=\"utf-8\"><title>" + WebUtility.HtmlEncode(title)
                + "</title></head><body><h1>" + WebUtility.HtmlEncode(title) + "</h1><pre>"
                + WebUtility.HtmlEncode(text) + "</pre><p>WebAgent server stand-in</p></body></html>";
            Respond(e, status, "text/html; charset=utf-8", Encoding.UTF8.GetBytes(html));
        }

        private static void Respond(HttpRequestEventArgs e, int status, string contentType, byte[] body)
        {
            var response = e.Response;
            response.StatusCode = status;
            response.ContentType = contentType;
            response.ContentLength64 = body.Length;
            response.OutputStream.Write(body, 0, body.Length);
            response.Close();
        }

        private static void RespondFile(HttpRequestEventArgs e, string file)
        {
            var response = e.Response;
            response.StatusCode = 200;
            response.ContentType = ContentTypeOf(file);
            using (var stream = File.OpenRead(file))
            {
                response.ContentLength64 = stream.Length;
                stream.CopyTo(response.OutputStream);
            }
            response.Close();
        }

        private static string ContentTypeOf(string file)
        {
            switch (Path.GetExtension(file).ToLowerInvariant())
            {
                case ".png":
                    return "image/png";
                case ".jpg":
                case ".jpeg":
                    return "image/jpeg";
                case ".gif":
                    return "image/gif";
                case ".bmp":
                    return "image/bmp";
                case ".txt":
                    return "text/plain";
                default:
                    return "application/octet-stream";
            }
        }

        private static int FindFreePort()
        {
            var listener = new TcpListener(IPAddress.Loopback, 0);
            listener.Start();
            var port = ((IPEndPoint)listener.LocalEndpoint).Port;
            listener.Stop();
            return port;
        }

        private void WriteLog(string line)
        {
            var log = _options.Log;
            if (log == null)
            {
                return;
            }
            lock (_logLock)
            {
                log.WriteLine(DateTime.Now.ToString("HH:mm:ss.fff") + " " + line);
                log.Flush();
            }
        }
    }
}
