using System.IO;
using System.Net.Sockets;
using System.Text;
using System.Text.Json;
using System.Text.Json.Serialization;
using UOAMClient.Models;

namespace UOAMClient.Services
{
    /// <summary>
    /// The link to a group server: positions, chat and the owner's kick, ban and ownership tools.
    ///
    /// Protocol: one JSON object per line (UTF-8) over TCP, its kind in "type".
    /// Client to server:
    ///   hello {name, password, color, serial}, position {x, y}, chat {text, hue},
    ///   kick / ban / unban / transfer {name, serial}, banlist {}.
    /// Server to client:
    ///   welcome {serial, owner}, player {serial, name, x, y, color} (joined or moved, the client's
    ///   own included), left {name}, chat {name, text, hue} (never back to its sender),
    ///   system {text}, owner {owner}, banlist {bans: [{serial, name, bannedAt}]}, bye {reason}.
    /// The server assigns serials; a refused hello gets bye and the connection is closed.
    /// Events may be raised off the UI thread.
    /// </summary>
    public class UOAMClientService : IDisposable
    {
        public delegate void ChatMessageHandler(object? sender, string from, string message, ushort hue);

        private const int ConnectTimeoutMs = 10000;

        private static readonly JsonSerializerOptions JsonOptions = new()
        {
            PropertyNamingPolicy = JsonNamingPolicy.CamelCase,
            DefaultIgnoreCondition = JsonIgnoreCondition.WhenWritingNull
        };

        private readonly object _sendLock = new();
        private TcpClient? _tcpClient;
        private StreamWriter? _writer;
        private CancellationTokenSource? _connectionCts;
        private Task _readLoop = Task.CompletedTask;

        private int _latestX, _latestY;
        private DateTime _lastPositionSent = DateTime.MinValue;
        private bool _positionSendPending;

        public UOAMServerSettings Settings { get; private set; } = new();
        public bool IsConnected { get; private set; }
        public bool IsOwner { get; private set; }

        /// <summary>
        /// Keyed by player name. Replaced on every change rather than changed in place, so a reader
        /// can enumerate it while the network thread updates it.
        /// </summary>
        public IReadOnlyDictionary<string, UOAMPlayer> Players { get; private set; } = new Dictionary<string, UOAMPlayer>();

        public event EventHandler<UOAMConnectionState>? ConnectionStateChanged;
        public event EventHandler? PlayersListChanged;
        public event EventHandler<UOAMPlayer>? PlayerAdded;
        public event EventHandler<UOAMPlayer>? PlayerUpdated;
        public event EventHandler<string>? SystemMessageReceived;
        public event ChatMessageHandler? ChatMessageReceived;
        public event EventHandler<Exception>? ErrorOccurred;
        public event EventHandler<bool>? OwnershipChanged;
        public event EventHandler<List<BannedPlayer>>? BanListReceived;

        /// <summary>
        /// Ends any current connection, then connects and authenticates. False on refusal or
        /// failure, with the reason raised through ErrorOccurred.
        /// </summary>
        public async Task<bool> ConnectAsync(UOAMServerSettings settings)
        {
            await DisconnectAsync();
            Settings = settings;
            var cts = new CancellationTokenSource();
            _connectionCts = cts;
            var client = new TcpClient();
            _tcpClient = client;

            try
            {
                ConnectionStateChanged?.Invoke(this, UOAMConnectionState.Connecting);
                using (var timeout = CancellationTokenSource.CreateLinkedTokenSource(cts.Token))
                {
                    timeout.CancelAfter(ConnectTimeoutMs);
                    await client.ConnectAsync(settings.Host, settings.Port, timeout.Token);

                    var stream = client.GetStream();
                    var reader = new StreamReader(stream, new UTF8Encoding(false));
                    _writer = new StreamWriter(stream, new UTF8Encoding(false)) { AutoFlush = true };

                    ConnectionStateChanged?.Invoke(this, UOAMConnectionState.Authenticating);
                    Send(new UOAMMessage
                    {
                        Type = "hello",
                        Name = settings.PlayerName,
                        Password = settings.Password,
                        Color = settings.PlayerColor,
                        Serial = settings.PlayerSerial
                    });

                    var reply = await ReadMessageAsync(reader, timeout.Token)
                        ?? throw new IOException("The server closed the connection.");
                    if (reply.Type != "welcome")
                        throw new InvalidOperationException(reply.Reason ?? "The server refused the connection.");

                    IsConnected = true;
                    IsOwner = reply.Owner == true;
                    _readLoop = Task.Run(() => ReadLoopAsync(reader, cts));
                }

                ConnectionStateChanged?.Invoke(this, UOAMConnectionState.Authenticated);
                if (IsOwner)
                    OwnershipChanged?.Invoke(this, true);
                return true;
            }
            catch (Exception ex)
            {
                Console.WriteLine($"UOAM connect to {settings.Host}:{settings.Port} failed: {ex.Message}");
                Disconnect();
                ErrorOccurred?.Invoke(this, ex is OperationCanceledException ? new TimeoutException("The server did not answer in time.") : ex);
                return false;
            }
        }

        /// <summary>
        /// Closes the connection and empties Players. Settings are kept for a reconnect.
        /// </summary>
        public void Disconnect()
        {
            var cts = Interlocked.Exchange(ref _connectionCts, null);
            if (cts == null)
                return;

            cts.Cancel();
            lock (_sendLock)
            {
                _writer = null;
                _tcpClient?.Close();
                _tcpClient = null;
            }

            bool wasOwner = IsOwner;
            IsConnected = false;
            IsOwner = false;
            Players = new Dictionary<string, UOAMPlayer>();
            PlayersListChanged?.Invoke(this, EventArgs.Empty);
            if (wasOwner)
                OwnershipChanged?.Invoke(this, false);
            ConnectionStateChanged?.Invoke(this, UOAMConnectionState.Disconnected);
        }

        /// <summary>
        /// Disconnects and waits for the connection's reading to end.
        /// </summary>
        public async Task DisconnectAsync()
        {
            var readLoop = _readLoop;
            Disconnect();
            try { await readLoop; } catch { }
        }

        public void Dispose() => Disconnect();

        /// <summary>
        /// Sends the latest position at most every Settings.UpdateInterval ms; a position reported
        /// sooner is sent when the interval is up.
        /// </summary>
        public void ReportPosition(int x, int y)
        {
            int delay;
            lock (_sendLock)
            {
                _latestX = x;
                _latestY = y;
                if (_positionSendPending)
                    return;
                delay = Settings.UpdateInterval - (int)(DateTime.UtcNow - _lastPositionSent).TotalMilliseconds;
                if (delay > 0)
                    _positionSendPending = true;
            }

            if (delay > 0)
                _ = Task.Delay(delay).ContinueWith(_ => SendLatestPosition());
            else
                SendLatestPosition();
        }

        private void SendLatestPosition()
        {
            int x, y;
            lock (_sendLock)
            {
                _positionSendPending = false;
                _lastPositionSent = DateTime.UtcNow;
                x = _latestX;
                y = _latestY;
            }
            Send(new UOAMMessage { Type = "position", X = x, Y = y });
        }

        public void SendChat(string text, ushort hue) => Send(new UOAMMessage { Type = "chat", Text = text, Hue = hue });
        public void SendKick(string name, uint serial) => Send(new UOAMMessage { Type = "kick", Name = name, Serial = serial });
        public void SendBan(string name, uint serial) => Send(new UOAMMessage { Type = "ban", Name = name, Serial = serial });
        public void SendUnban(string name, uint serial) => Send(new UOAMMessage { Type = "unban", Name = name, Serial = serial });
        public void SendTransferOwnership(string name, uint serial) => Send(new UOAMMessage { Type = "transfer", Name = name, Serial = serial });
        public void RequestBanList() => Send(new UOAMMessage { Type = "banlist" });

        /// <summary>
        /// Does nothing while unlinked; a failed write ends the connection.
        /// </summary>
        private void Send(UOAMMessage message)
        {
            try
            {
                lock (_sendLock)
                {
                    _writer?.WriteLine(JsonSerializer.Serialize(message, JsonOptions));
                }
            }
            catch (Exception ex)
            {
                Console.WriteLine($"UOAM send failed: {ex.Message}");
                ErrorOccurred?.Invoke(this, ex);
                Disconnect();
            }
        }

        private static async Task<UOAMMessage?> ReadMessageAsync(StreamReader reader, CancellationToken token)
        {
            while (true)
            {
                var line = await reader.ReadLineAsync(token);
                if (line == null)
                    return null;
                if (!string.IsNullOrWhiteSpace(line))
                    return JsonSerializer.Deserialize<UOAMMessage>(line, JsonOptions);
            }
        }

        private async Task ReadLoopAsync(StreamReader reader, CancellationTokenSource cts)
        {
            try
            {
                while (!cts.IsCancellationRequested)
                {
                    var message = await ReadMessageAsync(reader, cts.Token);
                    if (message == null)
                    {
                        SystemMessageReceived?.Invoke(this, "Connection to the server closed.");
                        break;
                    }
                    Handle(message);
                }
            }
            catch (Exception ex) when (!cts.IsCancellationRequested)
            {
                ErrorOccurred?.Invoke(this, ex);
            }
            catch
            {
                // Cancelled by Disconnect.
            }

            // Only this connection's own end is handled; a newer connection is left alone.
            if (_connectionCts == cts)
                Disconnect();
        }

        private void Handle(UOAMMessage message)
        {
            switch (message.Type)
            {
                case "player" when !string.IsNullOrEmpty(message.Name):
                    var players = new Dictionary<string, UOAMPlayer>(Players);
                    bool isNew = !players.ContainsKey(message.Name);
                    var player = new UOAMPlayer
                    {
                        Serial = message.Serial ?? 0,
                        Name = message.Name,
                        X = message.X ?? 0,
                        Y = message.Y ?? 0,
                        Color = message.Color ?? "003B",
                        LastUpdate = DateTimeOffset.UtcNow.ToUnixTimeMilliseconds()
                    };
                    players[message.Name] = player;
                    Players = players;
                    if (isNew)
                        PlayerAdded?.Invoke(this, player);
                    else
                        PlayerUpdated?.Invoke(this, player);
                    PlayersListChanged?.Invoke(this, EventArgs.Empty);
                    break;
                case "left" when !string.IsNullOrEmpty(message.Name):
                    var remaining = new Dictionary<string, UOAMPlayer>(Players);
                    if (remaining.Remove(message.Name))
                    {
                        Players = remaining;
                        PlayersListChanged?.Invoke(this, EventArgs.Empty);
                    }
                    break;
                case "chat":
                    ChatMessageReceived?.Invoke(this, message.Name ?? string.Empty, message.Text ?? string.Empty, message.Hue ?? 0);
                    break;
                case "system":
                    SystemMessageReceived?.Invoke(this, message.Text ?? string.Empty);
                    break;
                case "owner":
                    IsOwner = message.Owner == true;
                    OwnershipChanged?.Invoke(this, IsOwner);
                    break;
                case "banlist":
                    BanListReceived?.Invoke(this, message.Bans ?? new List<BannedPlayer>());
                    break;
                case "bye":
                    SystemMessageReceived?.Invoke(this, message.Reason ?? "Disconnected by the server.");
                    Disconnect();
                    break;
            }
        }

        /// <summary>
        /// Every message of the protocol; only the fields of its type are set.
        /// </summary>
        private sealed class UOAMMessage
        {
            public string Type { get; set; } = string.Empty;
            public string? Name { get; set; }
            public string? Password { get; set; }
            public string? Color { get; set; }
            public uint? Serial { get; set; }
            public int? X { get; set; }
            public int? Y { get; set; }
            public string? Text { get; set; }
            public ushort? Hue { get; set; }
            public bool? Owner { get; set; }
            public string? Reason { get; set; }
            public List<BannedPlayer>? Bans { get; set; }
        }
    }
}
