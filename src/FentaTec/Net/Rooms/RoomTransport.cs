using System.Collections.Concurrent;
using System.Diagnostics;
using System.Net.Http;
using System.Net.WebSockets;
using System.Text;
using System.Text.Json;
using System.Text.Json.Nodes;
using FentaTec.Core.Diagnostics;

namespace FentaTec.Net.Rooms;

/// <summary>
/// Carries a game's datagrams over WebRTC data channels, one peer per player, negotiated through a room
/// socket on the master server. A host takes a peer for every joiner the master announces; a joiner has a
/// single peer, the host.
/// </summary>
public sealed partial class RoomTransport : INetTransport, IDisposable
{
    /// <summary>
    /// The address under which a joiner reaches the room's host.
    /// </summary>
    public static readonly NetAddress HostAddress = NetAddress.Peer(0);

    /// <summary>
    /// The master server used when no other is given: the one <see cref="MasterVariable"/> names, where it is set.
    /// </summary>
    public static readonly Uri DefaultMaster = new(Environment.GetEnvironmentVariable(MasterVariable) is { Length: > 0 } master ? master : "https://master.rooms.example");

    /// <summary>The environment variable that points the program at another master server.</summary>
    public const string MasterVariable = "FENTATEC_MASTER";

    static readonly TimeSpan HostReturn = TimeSpan.FromSeconds(55);
    const string LogCategory = "Room";
    const int RoomClosedCode = 4001;
    const string ReopeningMessage = "reopening";
    static readonly TimeSpan ReopenFirst = TimeSpan.FromSeconds(5), ReopenMost = TimeSpan.FromSeconds(60);

    /// <summary>
    /// The address a web page opens to join <paramref name="code"/>'s room.
    /// </summary>
    public static string InviteLink(string code) =>
        "https://rooms.example/join/" + Uri.EscapeDataString(code);

    readonly Uri _master;
    readonly IRtcPeerFactory _factory;
    readonly IFentaTecLogger _logger;
    readonly CancellationTokenSource _stop = new();
    readonly bool _hosting, _reopens;
    readonly ConcurrentQueue<string> _inbox = new(), _outbox = new();
    readonly SemaphoreSlim _outboxReady = new(0);

    readonly Dictionary<int, IRtcPeer> _peers = new();
    readonly List<int> _order = new(); // order of insertion, for a fair TryReceive
    IReadOnlyList<IceServer> _ice = Array.Empty<IceServer>();
    ClientWebSocket? _socket;
    int _next; // round-robin cursor for TryReceive
    volatile string? _code, _error, _closedBecause, _reportedMap;
    /// <summary>
    /// -1 marks "never reported", which no real player count can take.
    /// </summary>
    volatile int _reportedPlayers = -1; // the last reported player count, -1 before any report
    int _peerOffset;                    // re-added to every id the master gives us, after re-hosting restarts them from 0
    int _highestPeer;                   // the highest id ever seen, so the next host can start above it
    volatile RoomStatus _status;
    bool _disposed;

    RoomTransport(Uri master, IRtcPeerFactory factory, IFentaTecLogger logger, bool hosting, bool reopens = false)
    {
        // All three are checked here, so the Host and Join factories fail before starting any
        // network work.
        _master = master ?? throw new ArgumentNullException(nameof(master));
        _factory = factory ?? throw new ArgumentNullException(nameof(factory));
        _logger = logger ?? throw new ArgumentNullException(nameof(logger));
        _hosting = hosting;
        // Reopening is forced off for joiners whatever the caller passes.
        _reopens = hosting && reopens; // only a host reopens; a joiner's room is someone else's to close
    }

    /// <summary>Opens a room on the master server.</summary>
    public static RoomTransport Host(Uri master, RoomRequest request, IRtcPeerFactory factory,
        IFentaTecLogger logger, bool reopens = false)
    {
        ArgumentNullException.ThrowIfNull(request);
        var transport = new RoomTransport(master, factory, logger, hosting: true, reopens);
        transport.Start(transport.HostAsync(request));
        return transport;
    }

    /// <summary>Joins the room behind <paramref name="code"/>.</summary>
    public static RoomTransport Join(Uri master, string code, IRtcPeerFactory factory, IFentaTecLogger logger)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(code);
        var transport = new RoomTransport(master, factory, logger, hosting: false);
        // Normalised so the code in the URL, the logs and Code all use the same form.
        transport._code = code.Trim().ToUpperInvariant();
        transport.Start(transport.ConnectAsync(new Uri(master, $"/v1/rooms/{Uri.EscapeDataString(transport._code)}/ws?role=join")));
        return transport;
    }

    /// <summary>The join code, once known.</summary>
    public string? Code => _code;
    /// <summary>While open, becomes <see cref="RoomStatus.Closed"/> if the master drops the connection or the
    /// host goes away, after which <see cref="Error"/> says why.</summary>
    public RoomStatus Status => _status;
    /// <summary>Why the room closed - the master's reason, or that the host was lost. Null while open.</summary>
    public string? Error => _error;
    /// <summary>True when this transport hosts the room rather than joins it.</summary>
    public bool IsHost => _hosting;
    /// <summary>True while any connected player is relayed through TURN.</summary>
    public bool Relayed => _peers.Values.Any(p => p.State == RtcPeerState.Open && p.Relayed);
    /// <summary><see cref="HostAddress"/> for a host; an address of no peer for a joiner.</summary>
    public NetAddress LocalAddress => _hosting ? HostAddress : NetAddress.Peer(-1);
    /// <summary>
    /// 1200 bytes, chosen to fit a data-channel message on typical paths without fragmentation.
    /// </summary>
    public int MaxDatagramSize => 1200;
    public bool IsEncrypted => true;

    /// <summary>
    /// Tells the master how many players the host's game has and, when known, its map. Only meaningful
    /// on the host; no-op elsewhere.
    /// </summary>
    public void ReportState(int players, string? map)
    {
        if (!_hosting)
        {
            return;
        }

        // Kept in volatile fields so the last reported count and map outlive this one posted
        // message. A null map leaves the previous map in place.
        _reportedPlayers = players;
        if (map is not null)
        {
            _reportedMap = map;
        }

        Post(StateMessage(players, map));
    }
    public void Send(NetAddress destination, ReadOnlySpan<byte> datagram)
    {
        if (destination.Kind == NetAddressKind.Peer && _peers.TryGetValue((int)destination.Host, out var peer))
        {
            peer.Send(datagram);
        }
    }

    public int Backlog(NetAddress destination) =>
        destination.Kind == NetAddressKind.Peer && _peers.TryGetValue((int)destination.Host, out var peer) ? peer.Backlog : 0;

    public string Route(NetAddress destination) =>
        destination.Kind == NetAddressKind.Peer && _peers.TryGetValue((int)destination.Host, out var peer) ? peer.Route : "none";

    public long Dropped(NetAddress destination) =>
        destination.Kind == NetAddressKind.Peer && _peers.TryGetValue((int)destination.Host, out var peer) ? peer.Dropped : 0;

    public bool TryReceive(Span<byte> buffer, out NetAddress source, out int length)
    {
        Pump();
        for (var i = 0; i < _order.Count; i++)
        {
            // The walk starts at the peer after the last one that delivered, so one busy peer
            // cannot starve the rest.
            var id = _order[(_next + i) % _order.Count];
            if (_peers[id].TryReceive(buffer, out length))
            {
                // Example: with 3 peers, _next 2 and a hit at i 1, the id used was at index 0 and
                // _next becomes 0.
                _next = (_next + i + 1) % _order.Count;
                source = NetAddress.Peer(id);
                return true;
            }
        }

        source = default;
        length = 0;
        return false;
    }

    public void Dispose()
    {
        if (_disposed)
        {
            return;
        }

        _disposed = true;
        // A deliberate close, so the master sees the host leave rather than lose its connection.
        if (_hosting && _socket is { State: WebSocketState.Open } deliberate)
        {
            try
            {
                // The close is bounded to one second, so Dispose cannot hang on a slow master. The
                // exception filter covers the errors this wait can raise.
                deliberate.CloseOutputAsync(WebSocketCloseStatus.NormalClosure, "the host left", CancellationToken.None).Wait(TimeSpan.FromSeconds(1));
            }
            catch (Exception ex) when (ex is WebSocketException or AggregateException or ObjectDisposedException) { }
        }

        // Cancelled only after the close handshake is attempted, since cancelling first would stop
        // the loops that use _stop.Token.
        _stop.Cancel();
        foreach (var peer in _peers.Values)
        {
            peer.Dispose();
        }

        _peers.Clear();
        _order.Clear();
        _socket?.Abort();
        _socket?.Dispose();
        _stop.Dispose();
        _outboxReady.Dispose();
    }

    /// <summary>
    /// Handles queued room messages and peer signals without receiving a datagram.
    /// </summary>
    public void Poll() => Pump();

    void Pump()
    {
        while (_inbox.TryDequeue(out var text))
        {
            try { Handle(JsonNode.Parse(text) as JsonObject); }
            catch (Exception ex) when (ex is JsonException or InvalidOperationException or FormatException)
            {
                _logger.Warning(LogCategory, $"Ignored a room message: {ex.Message}");
            }
        }

        List<int>? lost = null;
        foreach (var (id, peer) in _peers)
        {
            while (peer.TryTakeSignal(out var signal))
            {
                // A peer from before the room socket was reopened has an id the master no longer knows.
                if (_hosting && id < _peerOffset)
                {
                    continue;
                }

                JsonNode data = signal.Kind == "candidate"
                    ? new JsonObject { ["candidate"] = signal.Value, ["mid"] = signal.Mid }
                    : new JsonObject { ["type"] = signal.Kind, ["sdp"] = signal.Value };
                var relay = new JsonObject { ["type"] = signal.Kind, ["data"] = data };
                if (_hosting)
                {
                    // Converts back to the master's numbering by removing the offset that Handle
                    // added.
                    relay["peer"] = id - _peerOffset;
                }

                Post(relay);
            }

            // A joiner is Pending until its host peer opens. A host becomes Open through the
            // master's "hosting" message instead.
            if (!_hosting && _status == RoomStatus.Connecting && peer.State == RtcPeerState.Open)
            {
                _status = RoomStatus.Open; // the host's data channel is up - the game can talk to it
                _logger.Information(LogCategory, $"Connected to room {_code}'s host.");
            }

            if (peer.State == RtcPeerState.Closed)
            {
                (lost ??= new List<int>()).Add(id);
            }
        }

        // A host only loses that player; a joiner has lost its host, so its transport closes.
        foreach (var id in lost ?? new List<int>())
        {
            var failure = _peers[id].Failure;
            Drop(id);
            if (_hosting)
            {
                _logger.Information(LogCategory, $"Lost player {id} of room {_code}{(failure is null ? "." : $": {failure}")}");
            }
            else
            {
                Close("lost the host" + (failure is null ? "" : $": {failure}"));
            }
        }
    }

    void Handle(JsonObject? message)
    {
        if (message is null)
        {
            return;
        }

        var type = (string?)message["type"] ?? string.Empty;
        // A host shifts every id the master sends by _peerOffset, so ids from a reopened socket
        // never collide with older peers. A joiner ignores the field and always keys its single
        // peer as 0.
        var peer = message["peer"] is JsonValue value ? (int)value + (_hosting ? _peerOffset : 0) : 0;
        var data = message["data"] as JsonObject;

        switch (type)
        {
            case "hosting":
                _status = RoomStatus.Open;
                _logger.Information(LogCategory, $"Hosting room {_code}.");
                break;

            case "welcome" when !_hosting:
                _ice = ReadIce(message["ice"] as JsonArray);
                // Id 0 matches HostAddress, so the game's sends to the host reach this peer.
                Add(0, _factory.Create(_ice, offerer: true)); // joiners open the one channel the host expects
                _logger.Information(LogCategory, $"In room {_code} as player {(int?)message["peer"]}; reaching its host.");
                break;

            case "join" when _hosting:
                // Uses the ICE servers sent with the join, or the transport's own when none came.
                Add(peer, _factory.Create((message["ice"] as JsonArray) is { } now ? ReadIce(now) : _ice,
                    offerer: false));
                break;

            // The guard sends a "leave" for an open peer to no case, so that player stays until
            // its own channel closes.
            case "leave" when _hosting && (!_peers.TryGetValue(peer, out var gone) || gone.State != RtcPeerState.Open):
                // A player whose connection is open stays; only one that never opened is dropped.
                Drop(peer);
                break;

            case "offer" or "answer":
                if (data is not null && _peers.TryGetValue(_hosting ? peer : 0, out var answering))
                {
                    answering.SetRemoteDescription((string?)data["type"] ?? type, (string?)data["sdp"] ?? string.Empty);
                }

                break;

            case "candidate":
                if (data is not null && _peers.TryGetValue(_hosting ? peer : 0, out var negotiating))
                {
                    var candidate = (string?)data["candidate"];
                    // An empty candidate carries nothing to add.
                    if (candidate is { Length: > 0 })
                    {
                        negotiating.AddRemoteCandidate(candidate, (string?)data["mid"]);
                    }
                }

                break;

            case "closed":
                Close((string?)message["reason"] ?? "the room closed");
                break;

            case ReopeningMessage:
                // Ids restart from zero with the fresh socket, so every id from here on is offset past the highest
                // one handed out so far.
                if (_hosting)
                {
                    // Example: if the highest id seen is 3, the offset becomes 4, and the master's
                    // fresh peer 0 is stored as 4.
                    _peerOffset = _highestPeer + 1;
                }

                break;
        }
    }

    void Add(int id, IRtcPeer peer)
    {
        // Dropping first disposes any peer already under this id and keeps the id from appearing
        // twice in _order.
        Drop(id);
        _peers[id] = peer;
        _order.Add(id);
        _highestPeer = Math.Max(_highestPeer, id);
    }

    void Drop(int id)
    {
        if (_peers.Remove(id, out var peer))
        {
            peer.Dispose();
            _order.Remove(id);
            // _order has shrunk, so the old cursor could point past a different peer. Restarting
            // at 0 keeps the modulo walk valid.
            _next = 0;
        }
    }

    void Close(string reason)
    {
        // Only the first reason is kept; later closes neither overwrite Error nor log again.
        if (_status == RoomStatus.Closed)
        {
            return;
        }

        _error = reason;
        _status = RoomStatus.Closed;
        _logger.Warning(LogCategory, $"Room {_code ?? "(none)"} closed: {reason}");
    }

    /// <summary>
    /// Messages queue even while no socket is open. The send loop drains them after its next wake,
    /// in posting order.
    /// </summary>
    void Post(JsonObject message)
    {
        _outbox.Enqueue(message.ToJsonString());
        _outboxReady.Release();
    }

    /// <summary>
    /// Only a faulted run posts a "closed" message, and it goes through the inbox so Close still
    /// runs on the Pump thread. A run that ends normally posts nothing.
    /// </summary>
    void Start(Task run) => run.ContinueWith(
        t => _inbox.Enqueue(new JsonObject { ["type"] = "closed", ["reason"] = Reason(t.Exception?.GetBaseException()) }.ToJsonString()),
        CancellationToken.None, TaskContinuationOptions.OnlyOnFaulted, TaskScheduler.Default);

    static JsonObject StateMessage(int players, string? map)
    {
        var message = new JsonObject { ["type"] = "state", ["players"] = players };
        if (map is not null)
        {
            message["map"] = map;
        }

        return message;
    }

    static readonly HttpClient Http = new() { Timeout = TimeSpan.FromSeconds(10) };

    /// <summary>
    /// Registers the room and holds its host socket. A connection that drops goes back to the same
    /// code while the master still keeps the room for its host; a room the master closed ends the
    /// transport, or is registered afresh, with the game's last reported state, when this host reopens.
    /// </summary>
    async Task HostAsync(RoomRequest request)
    {
        var wait = ReopenFirst;
        var reopening = false;
        while (true)
        {
            try
            {
                await RegisterAsync(request).ConfigureAwait(false);
            }
            catch (Exception ex) when (reopening && ex is HttpRequestException or InvalidOperationException)
            {
                // Only the first registration fails the transport; a reopening host keeps asking,
                // waiting twice as long each time up to ReopenMost.
                _logger.Warning(LogCategory, $"Could not reopen the room: {Reason(ex)}; trying again in {wait.TotalSeconds:0} s.");
                await Task.Delay(wait, _stop.Token).ConfigureAwait(false);
                wait = wait * 2 > ReopenMost ? ReopenMost : wait * 2;
                continue;
            }

            wait = ReopenFirst;
            // A fresh room knows nothing of the game, so what it last reported is told again.
            if (_reportedPlayers >= 0)
            {
                Post(StateMessage(_reportedPlayers, _reportedMap));
            }

            var socket = new Uri(_master, $"/v1/rooms/{Uri.EscapeDataString(_code!)}/ws?role=host");
            var roomClosed = await ConnectAsync(socket).ConfigureAwait(false);
            var dropped = Stopwatch.GetTimestamp();
            while (!roomClosed)
            {
                if (Stopwatch.GetElapsedTime(dropped) > HostReturn)
                {
                    if (!_reopens)
                    {
                        throw new InvalidOperationException("lost the master server");
                    }

                    _closedBecause = "the host was away too long";
                    break;
                }

                await Task.Delay(ReopenFirst, _stop.Token).ConfigureAwait(false);
                try
                {
                    roomClosed = await ConnectAsync(socket).ConfigureAwait(false);
                    dropped = Stopwatch.GetTimestamp();
                }
                catch (InvalidOperationException)
                {
                    // Refused or unreachable: tried again while the room is still held.
                }
            }

            // Without reopening, the connection has already queued the room's close.
            if (!_reopens)
            {
                return;
            }

            _logger.Information(LogCategory, $"Room {_code} closed ({_closedBecause}); reopening.");
            _inbox.Enqueue(new JsonObject { ["type"] = ReopeningMessage }.ToJsonString());
            reopening = true;
        }
    }

    /// <summary>
    /// Asks the master for a room described by <paramref name="request"/>; its answer gives the code and the
    /// STUN and TURN servers the host's peers use.
    /// </summary>
    async Task RegisterAsync(RoomRequest request)
    {
        var body = new JsonObject
        {
            ["title"] = request.Title,
            ["protocol"] = request.Protocol,
            ["name"] = request.Name,
            ["map"] = _reportedMap ?? request.Map,
            ["mode"] = request.Mode,
            ["version"] = request.Version,
            ["maxPlayers"] = request.MaxPlayers,
            ["public"] = request.Public,
            ["passworded"] = request.Passworded,
        };
        using var content = new StringContent(body.ToJsonString(), Encoding.UTF8, "application/json");
        using var response = await Http.PostAsync(new Uri(_master, "/v1/rooms"), content, _stop.Token).ConfigureAwait(false);
        var text = await response.Content.ReadAsStringAsync(_stop.Token).ConfigureAwait(false);
        JsonObject? answer = null;
        // A body that is not JSON reads as no answer, which refuses the room below.
        try { answer = JsonNode.Parse(text) as JsonObject; } catch (JsonException) { }
        if (!response.IsSuccessStatusCode || (string?)answer?["code"] is not { Length: > 0 } code)
        {
            throw new InvalidOperationException((string?)answer?["error"] is { Length: > 0 } error
                ? error
                : "the master server would not open the room");
        }

        _code = code.ToUpperInvariant();
        _ice = ReadIce(answer["ice"] as JsonArray);
    }

    /// <summary>
    /// Opens one room socket and runs it until it ends, returning true when the room itself closed rather than
    /// the connection simply ending.
    /// </summary>
    async Task<bool> ConnectAsync(Uri http)
    {
        // The room endpoints are written as http(s) addresses. The scheme is mapped to ws or wss
        // before the socket connects.
        var address = new UriBuilder(http) { Scheme = http.Scheme == Uri.UriSchemeHttps ? "wss" : "ws" };
        var socket = new ClientWebSocket();
        _socket = socket;
        try
        {
            await socket.ConnectAsync(address.Uri, _stop.Token).ConfigureAwait(false);
        }
        catch (WebSocketException)
        {
            // The WebSocket error says nothing useful, so it is replaced by a reason from the
            // master's HTTP lookup. The thrown exception's message then becomes the closed reason
            // through Start and Reason.
            throw new InvalidOperationException(await RefusalAsync(http).ConfigureAwait(false));
        }

        var sending = SendLoopAsync(socket);
        var buffer = new byte[16 * 1024];
        using var message = new MemoryStream();
        var roomClosed = false;
        try
        {
            while (!_stop.IsCancellationRequested && socket.State == WebSocketState.Open)
            {
                var received = await socket.ReceiveAsync(buffer, _stop.Token).ConfigureAwait(false);
                if (received.MessageType == WebSocketMessageType.Close)
                {
                    // A joiner treats any close as the room closing. A host does so only for close
                    // codes 4000 and RoomClosedCode; any other close just ends this connection.
                    roomClosed = !_hosting || (int?)socket.CloseStatus is 4000 or RoomClosedCode;
                    // Leaves without a "closed" message when only the connection ended, or when a
                    // joiner's peer link to the host is already open, so the transport keeps
                    // running.
                    if (!roomClosed || (!_hosting && _status == RoomStatus.Open))
                    {
                        break;
                    }

                    var description = socket.CloseStatusDescription;
                    var reason = description is { Length: > 0 } ? description : "the room closed";
                    _closedBecause = reason;

                    // A room that reopens is not closed through the inbox: that would close the transport too.
                    if (_reopens)
                    {
                        // Records the reason in _closedBecause but queues nothing, so Status stays
                        // as it is while the room reopens.
                        break;
                    }

                    _inbox.Enqueue(new JsonObject { ["type"] = "closed", ["reason"] = reason }.ToJsonString());
                    break;
                }

                message.Write(buffer, 0, received.Count);
                if (received.EndOfMessage)
                {
                    // GetBuffer can be longer than the data written, so only message.Length bytes
                    // are decoded. SetLength(0) then reuses the stream for the next message.
                    _inbox.Enqueue(Encoding.UTF8.GetString(message.GetBuffer(), 0, (int)message.Length));
                    message.SetLength(0);
                }
            }
        }
        catch (WebSocketException) when (_hosting || _status == RoomStatus.Open)
        {
            // A socket error while open ends the connection quietly. For a joiner it still counts
            // as the room closing; for a host it does not. Outside this filter, the exception
            // faults the task and Start reports it.
            roomClosed = !_hosting;
        }

        // Wakes the send loop, which may be waiting on the semaphore, so it sees that the socket
        // is no longer open and exits before the socket is disposed.
        _outboxReady.Release();
        try { await sending.ConfigureAwait(false); }
        catch (WebSocketException) { }
        socket.Dispose();
        return roomClosed;
    }

    async Task SendLoopAsync(ClientWebSocket socket)
    {
        while (!_stop.IsCancellationRequested && socket.State == WebSocketState.Open)
        {
            await _outboxReady.WaitAsync(_stop.Token).ConfigureAwait(false);
            // The loop stops once the socket leaves Open; anything still queued waits for a later
            // socket.
            while (_outbox.TryDequeue(out var text) && socket.State == WebSocketState.Open)
            {
                await socket.SendAsync(Encoding.UTF8.GetBytes(text), WebSocketMessageType.Text, true, _stop.Token).ConfigureAwait(false);
            }
        }
    }

    /// <summary>
    /// Turns a failed connection into something a player can act on, by looking up what the master
    /// actually said about the room.
    /// </summary>
    async Task<string> RefusalAsync(Uri http)
    {
        try
        {
            using var client = new HttpClient();
            var lookup = new Uri(_master, $"/v1/rooms/{Uri.EscapeDataString(_code ?? string.Empty)}");
            var response = await client.GetStringAsync(lookup, _stop.Token).ConfigureAwait(false);
            // The room counts as full only when both counts are present and players is at least
            // maxPlayers. Any other answer falls through to the generic refusal.
            if (JsonNode.Parse(response) is JsonObject { } state
                && (int?)state["players"] is { } players
                && (int?)state["maxPlayers"] is { } capacity
                && players >= capacity)
            {
                return "the room is full";
            }
        }
        catch (HttpRequestException)
        {
            // When the lookup itself fails, a join is reported as an unknown code and a host as an
            // unreachable master.
            return http.Query.Contains("role=join") ? "no room with that code" : "could not reach the master server";
        }

        return "the room refused the connection";
    }

    static List<IceServer> ReadIce(JsonArray? servers)
    {
        var ice = new List<IceServer>();
        foreach (var entry in servers ?? new JsonArray())
        {
            if (entry is JsonObject server && server["urls"] is JsonArray urls)
            {
                // Non-string url entries are dropped, and a server entry without a urls array is
                // skipped entirely.
                ice.Add(new IceServer([.. urls.Select(u => (string?)u).OfType<string>()], (string?)server["username"], (string?)server["credential"]));
            }
        }

        return ice;
    }

    static string Reason(Exception? ex) => ex switch
    {
        null => "the room closed",
        OperationCanceledException => "stopped",
        HttpRequestException => "could not reach the master server",
        _ => ex.Message,
    };

    public override string ToString() => $"room {_code ?? "(opening)"}";
}
