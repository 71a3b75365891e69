/*
 * Keeps one WebSocket connection to the server, authenticates over it, and dispatches its traffic:
 * text frames become Message objects routed to handlers, and binary frames become DataReceived
 * events. A token refresh starts Connect, which builds a socket and arms a watchdog. Once the
 * socket opens a Hello is sent, and the reply carrying the Hello's id marks the connection
 * Connected, starts pinging and has every state manager broadcast. When the socket closes, timers
 * stop, in-flight handlers are cancelled, and unless the close was deliberate (_isShuttingDown)
 * authentication is verified again, sometimes after a backoff delay. Reads and replacements of
 * _socket happen under _socketLock.
 */
using Newtonsoft.Json;
using Newtonsoft.Json.Converters;
using Newtonsoft.Json.Serialization;
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.IO;
using System.Net.NetworkInformation;
using System.Runtime;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using System.Timers;
using WebAgent.Managers.Messages;
using WebAgent.Settings;
using Timer = System.Timers.Timer;
using WebSocket = WebSocketSharp.WebSocket;

namespace WebAgent.Managers
{
    public class ConnectionManager : IMessageSender, IConnectionStatus, IDisposable
    {
        /// <summary>
        /// Auto-resetting, so a ping goes out every four minutes while authenticated.
        /// </summary>
        private const double PingInterval = 240000; // four minutes
        /// <summary>
        /// One-shot limit on waiting for the Hello reply before the socket is closed as
        /// unauthorized.
        /// </summary>
        private const double HelloTimeout = 30000; // half a minute
        /// <summary>
        /// One-shot limit on how long ConnectAsync may take before Connect is retried.
        /// </summary>
        private const double ConnectWatchdogTimeout = 10000; // ten seconds
        /// <summary>
        /// Length of a Guid's default hyphenated text form (32 hex digits plus 4 hyphens), which
        /// binary frames carry as ASCII.
        /// </summary>
        private const int GuidBytes = 36;
        /// <summary>
        /// Application close codes that OnSocketClose tells apart: 4401 and 4403 invalidate
        /// credentials, 4408 and 4500 back off before retrying, and 4605 raises UpgradeRequired.
        /// </summary>
        private const int SocketUnauthorized = 4401;
        private const int SocketForbidden = 4403;
        private const int SocketTimeout = 4408;
        private const int SocketServerError = 4500;
        private const int SocketUpgradeRequired = 4605;
        private static readonly log4net.ILog Log
            = log4net.LogManager.GetLogger(typeof(ConnectionManager));

        public event EventHandler StatusChanged;

        public event EventHandler UpgradeRequired;

        public event EventHandler<BinaryMessageEventArgs> DataReceived;

        public event EventHandler<TextMessageEventArgs> MessageReceived;

        private WebSocket _socket;
        private readonly IMessageHandlerFactory _handlerFactory;
        private readonly ISettingsProvider _settings;
        private readonly IAddressProvider _addresses;
        private readonly IUpdateManager _updater;
        private bool _isShuttingDown;
        private readonly JsonSerializerSettings _serializerSettings;
        private readonly IEnumerable<IStateManager> _managers;
        private readonly IAuthenticationManager _authentications;
        /// <summary>
        /// Id of the last Hello sent, so the reply with this id can be recognised as the
        /// authentication result.
        /// </summary>
        private Guid _authenticateMessageId = Guid.Empty;
        private readonly Timer _pingTimer;
        private readonly Timer _helloTimer;
        private readonly Timer _connectWatchdog;
        private readonly Progress<bool> _progress;
        /// <summary>
        /// Number of transfers currently reported as running through _progress; it is only logged.
        /// </summary>
        private int _transferCount;
        private bool _networkAvailable;
        /// <summary>
        /// Supplies growing reconnect delays; OnAuthenticated resets it after each successful
        /// login.
        /// </summary>
        private readonly Timeout _reconnectTimeout = new Timeout();
        private readonly object _socketLock = new object();
        /// <summary>
        /// Ids of incoming messages whose handlers are running, mapped to their sources so a Cancel
        /// or a socket close can stop them.
        /// </summary>
        private readonly IDictionary<Guid, CancellationTokenSource> _cancellationSources
            = new ConcurrentDictionary<Guid, CancellationTokenSource>();

        public ConnectionStatus CurrentStatus { get; private set; }

        public ConnectionManager(IMessageHandlerFactory handlerFactory, ISettingsProvider settings,
            IEnumerable<IStateManager> managers, IAuthenticationManager authentications, IAddressProvider addresses,
            IUpdateManager updater)
        {
            _handlerFactory = handlerFactory;
            _settings = settings;
            _managers = managers;
            _addresses = addresses;
            _updater = updater;
            _authentications = authentications;
            // A refreshed token is the trigger for opening a socket (see OnTokenRefreshed).
            _authentications.TokenRefreshed += OnTokenRefreshed;
            _authentications.AuthenticationChanged += (sender, args) =>
            {
                // Losing authentication ends the connection with a Goodbye.
                if (!_authentications.IsAuthenticated)
                {
                    Close();
                }
            };
            _pingTimer = new Timer(PingInterval);
            _pingTimer.Elapsed += (sender, args) => SendPing();
            _helloTimer = new Timer(HelloTimeout) { AutoReset = false };
            _helloTimer.Elapsed += (sender, args) =>
            {
                Log.Warn("No Hello response received");
                lock (_socketLock)
                {
                    // Closing with the unauthorized code lines the close up with the branch in
                    // OnSocketClose that invalidates credentials.
                    _socket?.CloseAsync(SocketUnauthorized);
                }
            };
            _connectWatchdog = new Timer(ConnectWatchdogTimeout) { AutoReset = false };
            _connectWatchdog.Elapsed += (sender, args) =>
            {
                Log.Warn("Connection watchdog elapsed. Reconnecting");
                // Connect disposes a socket that never reached Open before it builds a new one.
                Connect();
            };
            // Sampled once here, then kept current by OnNetworkAvailabilityChanged.
            _networkAvailable = NetworkInterface.GetIsNetworkAvailable();
            NetworkChange.NetworkAvailabilityChanged += OnNetworkAvailabilityChanged;
            _progress = new Progress<bool>(ProgressHandler);
            // Outgoing JSON uses camelCase property names and camelCase enum strings.
            _serializerSettings = new JsonSerializerSettings
            {
                ContractResolver = new CamelCasePropertyNamesContractResolver(),
                Converters = new JsonConverter[] { new StringEnumConverter { CamelCaseText = true } }
            };
            CurrentStatus = ConnectionStatus.Disconnected;
            _settings.PropertyChanged += (sender, args) =>
            {
                // Only a change of server address forces a reconnect; other settings are ignored
                // here.
                if (args.PropertyName == nameof(ISettingsProvider.ServerAddress))
                {
                    // Marked as shutting down first, so the close caused by disposing is not
                    // treated as a drop; CreateSocket clears the flag again.
                    _isShuttingDown = true;
                    // Sent while the old socket may still be open, since SendMessage drops
                    // messages on a socket that is not open.
                    SendGoodbye();
                    lock (_socketLock)
                    {
                        ((IDisposable)_socket)?.Dispose();
                        _socket = null;
                    }
                    Connect();
                }
            };
        }

        private void OnNetworkAvailabilityChanged(object sender, NetworkAvailabilityEventArgs args)
        {
            Log.DebugFormat("Network availability changed to {0}", args.IsAvailable);
            _networkAvailable = args.IsAvailable;
            // On restore, connecting is left to the authentication flow; on loss, an open socket
            // is dropped without a Goodbye.
            if (_networkAvailable)
            {
                Log.Debug("Network restored. Refreshing token.");
                _authentications.VerifyAsync();
            }
            else
            {
                lock (_socketLock)
                {
                    if (_socket != null && _socket.ReadyState == WebSocketSharp.WebSocketState.Open)
                    {
                        Log.Debug("Network went away. Closing socket.");
                        ((IDisposable)_socket).Dispose();
                        _socket = null;
                    }
                }
            }
        }

        private void ProgressHandler(bool transferring)
        {
            if (transferring)
            {
                // The Progress callback runs on the context captured at construction, so on a
                // thread-pool context increments and decrements can interleave; Interlocked keeps
                // each one whole.
                Interlocked.Increment(ref _transferCount);
            }
            else
            {
                Interlocked.Decrement(ref _transferCount);
            }
            Log.DebugFormat("Transfers in progress: {0}", _transferCount);
        }

        /// <summary>
        /// Builds a socket for the current endpoint, wires its events and logging, and replaces
        /// _socket without connecting it.
        /// </summary>
        private void CreateSocket()
        {
            var address = _addresses.WebsocketEndpoint;
            Log.InfoFormat("Creating socket to {0}", address);
            lock (_socketLock)
            {
                _socket = new WebSocket(address.ToString());
                _socket.OnOpen += OnSocketOpen;
                _socket.OnMessage += OnSocketMessage;
                _socket.OnClose += OnSocketClose;
                _socket.OnError += (object sender, WebSocketSharp.ErrorEventArgs args) => {
                    Log.WarnFormat("Error on socket: {0}", args.Message);
                };
                _socket.Log.Level = MapLoggingLevel();
                _socket.Log.Output = SocketLogOutput;
            }
            // A fresh socket starts with automatic reconnect enabled.
            _isShuttingDown = false;
        }

        /// <summary>
        /// Forwards websocket-sharp log entries to log4net at the matching level; levels not
        /// listed, such as Trace, are not forwarded.
        /// </summary>
        private static void SocketLogOutput(WebSocketSharp.LogData logData, string s)
        {
            switch (logData.Level)
            {
                case WebSocketSharp.LogLevel.Debug:
                    Log.Debug(logData);
                    break;
                case WebSocketSharp.LogLevel.Info:
                    Log.Info(logData);
                    break;
                case WebSocketSharp.LogLevel.Warn:
                    Log.Warn(logData);
                    break;
                case WebSocketSharp.LogLevel.Error:
                    Log.Error(logData);
                    break;
                case WebSocketSharp.LogLevel.Fatal:
                    Log.Fatal(logData);
                    break;
            }
        }

        /// <summary>
        /// Returns the most verbose level log4net has enabled, so the socket produces no entries
        /// that would be filtered out; for example Info enabled with Debug disabled gives Info.
        /// </summary>
        private static WebSocketSharp.LogLevel MapLoggingLevel()
        {
            if (Log.IsDebugEnabled)
            {
                return WebSocketSharp.LogLevel.Debug;
            }
            if (Log.IsInfoEnabled)
            {
                return WebSocketSharp.LogLevel.Info;
            }
            if (Log.IsWarnEnabled)
            {
                return WebSocketSharp.LogLevel.Warn;
            }
            if (Log.IsErrorEnabled)
            {
                return WebSocketSharp.LogLevel.Error;
            }
            return WebSocketSharp.LogLevel.Fatal;
        }

        public void Dispose()
        {
            Dispose(true);
            GC.SuppressFinalize(this);
        }

        protected virtual void Dispose(bool disposing)
        {
            if (disposing)
            {
                lock (_socketLock)
                {
                    if (_socket != null)
                    {
                        // Close sends a Goodbye only while the socket is open; the lock is
                        // re-entrant, so calling it while holding _socketLock is fine.
                        Close();
                        ((IDisposable)_socket).Dispose();
                        _socket = null;
                    }
                }
                _helloTimer.Dispose();
                _pingTimer.Dispose();
                _connectWatchdog.Dispose();
                NetworkChange.NetworkAvailabilityChanged -= OnNetworkAvailabilityChanged;
            }
        }

        /// <summary>
        /// Ends the connection on purpose: the flag keeps OnSocketClose from reconnecting, and the
        /// Goodbye goes out before the close because SendMessage needs an open socket.
        /// </summary>
        private void Close()
        {
            lock (_socketLock)
            {
                if (_socket != null && _socket.ReadyState == WebSocketSharp.WebSocketState.Open)
                {
                    Log.Debug("Closing socket");
                    _isShuttingDown = true;
                    SendGoodbye();
                    _socket.Close();
                }
            }
        }

        /// <summary>
        /// Starts the connection flow by verifying authentication, but only while the network is
        /// available.
        /// </summary>
        public void Initialize()
        {
            if (_networkAvailable)
            {
                _authentications.VerifyAsync();
            }
        }

        /// <summary>
        /// Opens a connection only when none is open, so a token refreshed while connected keeps
        /// the current socket.
        /// </summary>
        private void OnTokenRefreshed(object sender, EventArgs args)
        {
            lock (_socketLock)
            {
                if (_socket == null || _socket.ReadyState != WebSocketSharp.WebSocketState.Open)
                {
                    Connect();
                }
            }
        }

        private void Connect()
        {
            lock (_socketLock)
            {
                // A socket in any state other than Open is disposed before a new one is created.
                if (_socket != null && _socket.ReadyState != WebSocketSharp.WebSocketState.Open)
                {
                    ((IDisposable)_socket).Dispose();
                    _socket = null;
                }
                Log.Debug("Connecting socket");
                CreateSocket();
                _isShuttingDown = false;
                if (_socket != null)
                {
                    // The watchdog is armed before ConnectAsync so a connect that never reports
                    // open gets retried; OnSocketOpen and OnSocketClose disarm it.
                    _connectWatchdog.Enabled = true;
                    _socket.ConnectAsync();
                }
            }
        }

        /// <summary>
        /// Serializes and sends a text message; when the socket is missing or not open the message
        /// is silently dropped, and send or serialization errors are only logged.
        /// </summary>
        public void SendMessage(Message message)
        {
            lock (_socketLock)
            {
                if (_socket != null && _socket.ReadyState == WebSocketSharp.WebSocketState.Open)
                {
                    try
                    {
                        Log.InfoFormat("Sending {0} message", message.Type);
                        var json = JsonConvert.SerializeObject(message, _serializerSettings);
                        Log.Debug(json);
                        _socket.Send(json);
                    }
                    catch (Exception e)
                    {
                        Log.Warn("Exception sending message", e);
                    }
                }
            }
        }

        /// <summary>
        /// Sends the first count bytes of data as one binary frame of 4 packet-number bytes
        /// (BitConverter, machine byte order), 36 ASCII Guid characters, then the payload; for
        /// example count 100 gives a 140-byte frame.
        /// </summary>
        public void SendData(Guid messageId, uint packetNumber, byte[] data, int count)
        {
            lock (_socketLock)
            {
                if (_socket != null && _socket.ReadyState == WebSocketSharp.WebSocketState.Open)
                {
                    Log.DebugFormat("Sending binary packet {2} from {0}, {1} bytes", messageId, count, packetNumber);
                    var buffer = new byte[count + GuidBytes + 4];
                    using (var stream = new MemoryStream(buffer))
                    {
                        stream.Write(BitConverter.GetBytes(packetNumber), 0, 4);
                        stream.Write(Encoding.ASCII.GetBytes(messageId.ToString()), 0, GuidBytes);
                        stream.Write(data, 0, count);
                    }
                    _socket.Send(buffer);
                }
            }
        }

        private void OnSocketOpen(object sender, EventArgs eventArgs)
        {
            Log.Debug("Socket connected");
            _connectWatchdog.Enabled = false;
            // Authentication happens over the open socket, so Hello is its first message.
            SendHello();
        }

        private void SendHello()
        {
            var message = new HelloMessage
            {
                Data = new HelloData
                {
                    Device = _settings.DeviceId,
                    Token = _authentications.AccessToken,
                    Platform = _updater.PlatformName
                }
            };
            // Stored before sending, so a fast reply can still be matched in OnSocketMessage.
            _authenticateMessageId = message.MessageId;
            _helloTimer.Enabled = true;
            SendMessage(message);
        }

        /// <summary>
        /// Runs when the Hello reply arrives: it stops the Hello timeout, starts pings, resets the
        /// reconnect backoff, reports Connected and has each state manager broadcast its current
        /// state.
        /// </summary>
        private void OnAuthenticated()
        {
            _helloTimer.Enabled = false;
            _pingTimer.Enabled = true;
            _reconnectTimeout.Reset();
            UpdateConnectionStatus(ConnectionStatus.Connected);
            foreach (var manager in _managers)
            {
                manager.Broadcast();
            }
        }

        private void SendGoodbye()
        {
            var message = new AnnounceMessage
            {
                Type = Commands.Goodbye,
                Data = new AnnounceData
                {
                    Device = _settings.DeviceId
                }
            };
            SendMessage(message);
        }

        private void SendPing()
        {
            lock (_socketLock)
            {
                // Sends both a protocol-level ping frame and an application PingMessage; the
                // latter is skipped by SendMessage unless the socket is open.
                if (_socket != null)
                {
                    _socket.Ping();
                    var message = new PingMessage();
                    SendMessage(message);
                }
            }
        }

        /// <summary>
        /// Text frames that fail to deserialize are logged and ignored. A matching Hello id
        /// completes authentication; Ack and Cancel apply only to ids whose handlers are still
        /// running and are dropped otherwise; everything else goes to HandleMessage.
        /// </summary>
        private async void OnSocketMessage(object sender, WebSocketSharp.MessageEventArgs messageEventArgs)
        {
            Log.Debug(messageEventArgs.IsText ? "Text" : "Binary");
            if (messageEventArgs.IsText)
            {
                Log.Debug(messageEventArgs.Data);
                Message message = null;
                try
                {
                    message = JsonConvert.DeserializeObject<Message>(messageEventArgs.Data,
                        new MessageConverter(_handlerFactory));
                }
                catch (Exception e)
                {
                    Log.Warn("Exception deserializing message", e);
                }
                if (message != null)
                {
                    if (message.MessageId == _authenticateMessageId)
                    {
                        OnAuthenticated();
                    }
                    else if (message.Type == Commands.Ack || message.Type == Commands.Cancel)
                    {
                        if (_cancellationSources.ContainsKey(message.MessageId))
                        {
                            if (message.Type == Commands.Cancel)
                            {
                                Log.DebugFormat("Canceling message {0}", message.MessageId);
                                // Signals the token that HandleMessage passed to that message's
                                // handler; the handler decides how it stops.
                                _cancellationSources[message.MessageId].Cancel();
                            }
                            else if (message.Type == Commands.Ack)
                            {
                                // Acks are passed on to subscribers, such as handlers waiting on
                                // replies to what they sent.
                                MessageReceived?.Invoke(this, new TextMessageEventArgs { Message = message });
                            }
                        }
                    }
                    else
                    {
                        await HandleMessage(message);
                    }
                }
            }
            else if (messageEventArgs.IsBinary)
            {
                Log.Debug("Binary data received");
                HandleBinaryMessage(messageEventArgs.RawData);
            }
        }

        /// <summary>
        /// Looks up the handler for the message type and runs it with a cancellation source
        /// registered under the message id. Every returned response is sent. Errors become a single
        /// ErrorResponse: IndexOutOfRangeException from the lookup means InvalidCommand, anything
        /// else means UnexpectedError.
        /// </summary>
        private async Task HandleMessage(Message message)
        {
            IEnumerable<Message> responses;
            try
            {
                var handler = _handlerFactory.GetHandler(message.Type);
                var source = new CancellationTokenSource();
                // A second message with an id that is still running makes Add throw, giving an
                // UnexpectedError reply while the first registration stays in place.
                _cancellationSources.Add(message.MessageId, source);
                try
                {
                    responses = await handler.HandleAsync(message, this, _progress, source.Token);
                }
                finally
                {
                    // Removed whether the handler returns or throws, so the id can be used again.
                    _cancellationSources.Remove(message.MessageId);
                }
            }
            catch (IndexOutOfRangeException)
            {
                Log.ErrorFormat("Invalid command: {0}", message.Type);
                responses = new List<Message>
                {
                    new ErrorResponse(message, Errors.InvalidCommand)
                };
            }
            catch (Exception e)
            {
                Log.Warn("Exception", e);
                responses = new List<Message>
                {
                    new ErrorResponse(message, Errors.UnexpectedError)
                };
            }
            // A handler may return null to send nothing.
            if (responses != null)
            {
                foreach (var response in responses)
                {
                    SendMessage(response);
                }
            }
        }

        /// <summary>
        /// Reverses the layout written by SendData: a 4-byte packet number, 36 ASCII Guid
        /// characters, then the rest as payload. A frame shorter than 40 bytes gives a negative
        /// array size, which throws and ends up in the catch below.
        /// </summary>
        private void HandleBinaryMessage(byte[] data)
        {
            try
            {
                var guidBytes = new byte[GuidBytes];
                var packet = new byte[4];
                var messageData = new byte[data.LongLength - (guidBytes.Length + packet.Length)];
                using (var stream = new MemoryStream(data))
                {
                    stream.Read(packet, 0, packet.Length);
                    stream.Read(guidBytes, 0, GuidBytes);
                    stream.Read(messageData, 0, messageData.Length);
                }
                var message = new BinaryMessageEventArgs
                {
                    Data = messageData,
                    PacketNumber = BitConverter.ToUInt32(packet, 0),
                    Guid = new Guid(Encoding.ASCII.GetString(guidBytes))
                };
                Log.DebugFormat("Binary message to {0}, {1} bytes, packet {2}", message.Guid, message.Data.LongLength,
                    message.PacketNumber);
                // Copied to a local so a subscriber leaving between the check and the call cannot
                // cause a null invocation.
                var handler = DataReceived;
                if (handler != null)
                {
                    handler(this, message);
                }
                else
                {
                    Log.Warn("Data received without a handler");
                }
            }
            catch (Exception e)
            {
                Log.Warn("Error parsing binary data", e);
            }
        }

        /// <summary>
        /// async void because it is an event handler; the awaited delay runs after the status has
        /// already become Disconnected.
        /// </summary>
        private async void OnSocketClose(object sender, WebSocketSharp.CloseEventArgs closeEventArgs)
        {
            Log.InfoFormat("Socket closed: {0}", closeEventArgs.Code);
            _pingTimer.Enabled = false;
            _helloTimer.Enabled = false;
            _connectWatchdog.Enabled = false;
            // Every running handler is cancelled, because its responses could not be delivered
            // over the closed socket.
            foreach (var source in _cancellationSources.Values)
            {
                source.Cancel();
            }
            UpdateConnectionStatus(ConnectionStatus.Disconnected);
            // Deliberate closes and closes without network do not reconnect; network restore calls
            // VerifyAsync itself.
            if (!_isShuttingDown && _networkAvailable)
            {
                if (closeEventArgs.Code == SocketUnauthorized || closeEventArgs.Code == SocketForbidden)
                {
                    // Unauthorized or forbidden closes invalidate credentials before VerifyAsync
                    // runs below.
                    _authentications.Invalidate();
                }
                else if (closeEventArgs.Code == SocketTimeout || closeEventArgs.Code == SocketServerError)
                {
                    // Timeout and server-error closes wait the next backoff delay before retrying;
                    // other codes retry at once.
                    await Task.Delay(_reconnectTimeout.GetNext());
                }
                // An upgrade-required close raises UpgradeRequired instead of reconnecting.
                if (closeEventArgs.Code == SocketUpgradeRequired)
                {
                    Log.Debug("Socket closed because upgrade required");
                    RaiseUpgradeRequired();
                }
                else
                {
                    Log.Debug("Refreshing token");
                    _authentications.VerifyAsync();
                }
            }
        }

        private void RaiseUpgradeRequired()
        {
            var handler = UpgradeRequired;
            handler?.Invoke(this, EventArgs.Empty);
        }

        /// <summary>
        /// Raises StatusChanged even when the new status equals the current one.
        /// </summary>
        private void UpdateConnectionStatus(ConnectionStatus newStatus)
        {
            Log.DebugFormat("Status changing from {0} to {1}", CurrentStatus, newStatus);
            CurrentStatus = newStatus;
            var handler = StatusChanged;
            handler?.Invoke(this, EventArgs.Empty);
        }
    }
}
