// A plain stand-in of the rooms master (RoomTransport.DefaultMaster), a game's server that can't be
// had here. It serves on 127.0.0.1 only what the program calls, written from its callers: rooms
// (RoomTransport, RoomDirectory) with the host's and joiners' signalling sockets, whose RtcSignal
// messages it relays between them, and no ICE servers; parties (Party); the server listing
// (RoomDirectory, ServerBrowser); and the dedicated server's heartbeat and shutdown (MasterHeartbeat).
// Start it with "dotnet RoomsMaster.dll [-port <n>]" (0, the default, takes a free port; the address
// is written on the first line) and point the program at it with FENTATEC_MASTER.

using System.Net;
using System.Net.WebSockets;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json.Nodes;
using Microsoft.AspNetCore.Hosting.Server;
using Microsoft.AspNetCore.Hosting.Server.Features;

int port = args is ["-port", var value] ? int.Parse(value, System.Globalization.CultureInfo.InvariantCulture) : 0;
var builder = WebApplication.CreateSlimBuilder();
builder.Logging.SetMinimumLevel(LogLevel.Warning);
builder.WebHost.UseUrls($"http://127.0.0.1:{port}");
var app = builder.Build();
app.UseWebSockets();

var rooms = new Dictionary<string, Room>();
var parties = new Dictionary<string, Party>();
var servers = new Dictionary<(string Address, int Port), (JsonObject Body, DateTime At)>();
var gate = new Lock();
// A dedicated server that has not beaten for three of its 30-second intervals is no longer listed.
var serverLife = TimeSpan.FromSeconds(90);

IResult Error(int status, string error) => Results.Json(new JsonObject { ["error"] = error }, statusCode: status);
async Task<JsonObject> Body(HttpRequest request)
{
    try { return await JsonNode.ParseAsync(request.Body) as JsonObject ?? []; }
    catch (System.Text.Json.JsonException) { return []; }
}
string NewCode()
{
    // Six letters and digits, none that reads as another.
    const string Letters = "ABCDEFGHJKLMNPQRSTUVWXYZ23456789";
    string code;
    do code = new string([.. Enumerable.Range(0, 6).Select(_ => Letters[RandomNumberGenerator.GetInt32(Letters.Length)])]);
    while (rooms.ContainsKey(code) || parties.ContainsKey(code));
    return code;
}

// ----- Rooms

app.MapPost("/v1/rooms", async (HttpRequest request) =>
{
    var body = await Body(request);
    if ((string?)body["title"] is not { Length: > 0 } || (string?)body["protocol"] is not { Length: > 0 })
        return Error(400, "a room needs its title and protocol");
    lock (gate)
    {
        var room = new Room(NewCode(), body);
        rooms[room.Code] = room;
        return Results.Json(new JsonObject { ["code"] = room.Code, ["ice"] = new JsonArray() });
    }
});

app.MapGet("/v1/rooms/{code}", (string code) =>
{
    lock (gate)
        return rooms.TryGetValue(code.ToUpperInvariant(), out var room) ? Results.Json(room.Listing()) : Error(404, "no room with that code");
});

app.Map("/v1/rooms/{code}/ws", async (HttpContext http, string code, string? role) =>
{
    if (!http.WebSockets.IsWebSocketRequest)
        return Error(400, "a room's socket is a WebSocket");
    Room? room;
    lock (gate)
    {
        if (!rooms.TryGetValue(code.ToUpperInvariant(), out room))
            return Error(404, "no room with that code");
        if (role == "host" ? room.Host is not null : room.Host is null)
            return Error(409, role == "host" ? "the room has its host" : "the room's host is away");
        if (role != "host" && room.Joiners.Count + 1 >= room.MaxPlayers)
            return Error(403, "the room is full");
    }

    var link = new Link(await http.WebSockets.AcceptWebSocketAsync());
    if (role == "host")
        await Host(room, link);
    else
        await Join(room, link);
    return Results.Empty;
});

async Task Host(Room room, Link host)
{
    lock (gate)
        room.Host = host;
    await host.Send(new JsonObject { ["type"] = "hosting" });
    await foreach (var message in host.Receive())
    {
        Link? joiner = null;
        lock (gate)
        {
            if ((string?)message["type"] == "state")
            {
                room.Players = (int?)message["players"] ?? room.Players;
                if ((string?)message["map"] is { } map)
                    room.Info["map"] = map;
            }
            else if (message["peer"] is JsonValue peer)
                room.Joiners.TryGetValue((int)peer, out joiner);
        }
        if (joiner is not null)
            await joiner.Send(message);
    }

    // The host's going closes the room and every joiner's socket with the room's close code.
    List<Link> left;
    lock (gate)
    {
        rooms.Remove(room.Code);
        left = [.. room.Joiners.Values];
        room.Joiners.Clear();
        room.Host = null;
    }
    var reason = host.Socket.CloseStatusDescription is { Length: > 0 } said ? said : "the host left";
    foreach (var joiner in left)
        await joiner.Close((WebSocketCloseStatus)4001, reason);
    await host.Close(WebSocketCloseStatus.NormalClosure, "the room closed");
}

async Task Join(Room room, Link joiner)
{
    int id;
    Link? host;
    lock (gate)
    {
        id = room.NextPeer++;
        room.Joiners[id] = joiner;
        host = room.Host;
    }
    await joiner.Send(new JsonObject { ["type"] = "welcome", ["peer"] = id, ["ice"] = new JsonArray() });
    if (host is not null)
        await host.Send(new JsonObject { ["type"] = "join", ["peer"] = id });
    await foreach (var message in joiner.Receive())
    {
        // What a joiner says goes to the host, marked with the joiner's number.
        message["peer"] = id;
        lock (gate)
            host = room.Host;
        if (host is not null)
            await host.Send(message);
    }

    bool removed;
    lock (gate)
    {
        removed = room.Joiners.Remove(id);
        host = room.Host;
    }
    if (removed && host is not null)
        await host.Send(new JsonObject { ["type"] = "leave", ["peer"] = id });
    await joiner.Close(WebSocketCloseStatus.NormalClosure, "left");
}

// ----- The server listing and the dedicated server's heartbeat

app.MapGet("/v1/servers", (string? title, string? protocol) =>
{
    // Only the title, and the protocol, asked for.
    bool Asked(JsonObject listed) =>
        (title is null || (string?)listed["title"] == title) && (protocol is null || (string?)listed["protocol"] == protocol);
    var listing = new JsonArray();
    lock (gate)
    {
        foreach (var (key, (_, at)) in servers.ToArray())
            if (DateTime.UtcNow - at > serverLife)
                servers.Remove(key);
        foreach (var listed in rooms.Values.Where(r => r.Public && r.Host is not null).Select(r => r.Listing())
                     .Concat(servers.Values.Select(s => (JsonObject)s.Body.DeepClone())).Where(Asked))
            listing.Add(listed);
    }
    return Results.Json(new JsonObject { ["servers"] = listing });
});

app.MapPost("/v1/servers/heartbeat", async (HttpContext http) =>
{
    var body = await Body(http.Request);
    if ((int?)body["port"] is not { } listedPort || (string?)body["title"] is not { Length: > 0 })
        return Error(400, "a heartbeat needs its port and title");
    // A server is listed at the address its heartbeat came from.
    body["address"] = Address(http);
    lock (gate)
        servers[(Address(http), listedPort)] = (body, DateTime.UtcNow);
    return Results.Json(new JsonObject { ["listed"] = true });
});

app.MapPost("/v1/servers/shutdown", async (HttpContext http) =>
{
    var body = await Body(http.Request);
    bool removed;
    lock (gate)
        removed = servers.Remove((Address(http), (int?)body["port"] ?? 0));
    return removed ? Results.Json(new JsonObject { ["listed"] = false }) : Error(404, "no server listed on that port");
});

static string Address(HttpContext http) =>
    (http.Connection.RemoteIpAddress is { IsIPv4MappedToIPv6: true } mapped ? mapped.MapToIPv4() : http.Connection.RemoteIpAddress ?? IPAddress.Loopback).ToString();

// ----- Parties

app.MapPost("/v1/parties", async (HttpRequest request) =>
{
    var body = await Body(request);
    lock (gate)
    {
        var party = new Party(NewCode());
        parties[party.Code] = party;
        var member = party.Add((string?)body["name"] ?? string.Empty);
        party.Leader = member.Id;
        return Results.Json(party.State(member));
    }
});

app.MapPost("/v1/parties/{code}/join", async (HttpRequest request, string code) =>
{
    var body = await Body(request);
    lock (gate)
    {
        if (!parties.TryGetValue(code.ToUpperInvariant(), out var party))
            return Error(404, "no such party");
        if (party.Members.Count >= Party.Places)
            return Error(403, "the party is full");
        return Results.Json(party.State(party.Add((string?)body["name"] ?? string.Empty)));
    }
});

app.MapGet("/v1/parties/{code}", (HttpRequest request, string code, int? member, string? at, string? token) =>
{
    lock (gate)
    {
        if (!parties.TryGetValue(code.ToUpperInvariant(), out var party))
            return Error(404, "no such party");
        // The seat's token comes in the header, or in the address from an older client.
        var proof = request.Headers["x-fentatec-token"].FirstOrDefault() ?? token;
        if (party.Seat(member, proof) is not { } seat)
            return Error(403, "not in the party");
        seat.At = at is { Length: > 0 } ? at : null;
        return Results.Json(party.State());
    }
});

app.MapPost("/v1/parties/{code}/{verb}", async (HttpRequest request, string code, string verb) =>
{
    var body = await Body(request);
    lock (gate)
    {
        if (!parties.TryGetValue(code.ToUpperInvariant(), out var party))
            return Error(404, "no such party");
        if (party.Seat((int?)body["member"], (string?)body["token"]) is not { } seat)
            return Error(403, "not in the party");
        if (verb == "leave")
        {
            party.Members.Remove(seat);
            // The next oldest member leads a party its leader left; an empty party is gone.
            if (party.Members.Count == 0)
                parties.Remove(party.Code);
            else if (party.Leader == seat.Id)
                party.Leader = party.Members[0].Id;
            return Results.Json(party.State());
        }
        if (verb is not ("target" or "kick" or "promote"))
            return Error(404, "no such call");
        if (party.Leader != seat.Id)
            return Error(403, "only the party's leader can do that");
        if (verb == "target")
        {
            party.Target = (string?)body["target"];
            party.Version++;
            return Results.Json(party.State());
        }
        if (party.Members.FirstOrDefault(m => m.Id == (int?)body["target"]) is not { } other || other == seat)
            return Error(404, "no such member");
        if (verb == "kick")
            party.Members.Remove(other);
        else
            party.Leader = other.Id;
        return Results.Json(party.State());
    }
});

await app.StartAsync();
Console.WriteLine($"RoomsMaster listening on {app.Services.GetRequiredService<IServer>().Features.Get<IServerAddressesFeature>()!.Addresses.First()}");
await app.WaitForShutdownAsync();

/// <summary>A room a host registered: what it was registered with, its host's socket and its joiners'.</summary>
sealed class Room(string code, JsonObject info)
{
    public string Code { get; } = code;
    public JsonObject Info { get; } = info;
    public Link? Host { get; set; }
    public Dictionary<int, Link> Joiners { get; } = [];
    // Joiners are numbered from 1: 0 is the host's own address on the joiners' side.
    public int NextPeer { get; set; } = 1;
    public int Players { get; set; }
    public int MaxPlayers => (int?)Info["maxPlayers"] ?? 0;
    public bool Public => (bool?)Info["public"] ?? false;

    /// <summary>The room as the listing and the look-up give it.</summary>
    public JsonObject Listing() => new()
    {
        ["room"] = Code,
        ["title"] = (string?)Info["title"],
        ["protocol"] = (string?)Info["protocol"],
        ["name"] = (string?)Info["name"],
        ["map"] = (string?)Info["map"],
        ["mode"] = (string?)Info["mode"],
        ["version"] = (string?)Info["version"],
        ["players"] = Players,
        ["maxPlayers"] = MaxPlayers,
        ["passworded"] = (bool?)Info["passworded"] ?? false,
    };
}

/// <summary>One signalling socket: JSON text messages in and out, one send at a time.</summary>
sealed class Link(WebSocket socket)
{
    readonly SemaphoreSlim _sending = new(1);
    public WebSocket Socket { get; } = socket;

    public async Task Send(JsonObject message)
    {
        await _sending.WaitAsync();
        try
        {
            if (Socket.State == WebSocketState.Open)
                await Socket.SendAsync(Encoding.UTF8.GetBytes(message.ToJsonString()), WebSocketMessageType.Text, true, CancellationToken.None);
        }
        catch (WebSocketException) { }
        finally { _sending.Release(); }
    }

    public async IAsyncEnumerable<JsonObject> Receive()
    {
        var buffer = new byte[16 * 1024];
        using var text = new MemoryStream();
        while (Socket.State == WebSocketState.Open)
        {
            WebSocketReceiveResult received;
            try { received = await Socket.ReceiveAsync(buffer, CancellationToken.None); }
            catch (WebSocketException) { yield break; }
            if (received.MessageType == WebSocketMessageType.Close)
                yield break;
            text.Write(buffer, 0, received.Count);
            if (!received.EndOfMessage)
                continue;
            JsonObject? message = null;
            try { message = JsonNode.Parse(Encoding.UTF8.GetString(text.GetBuffer(), 0, (int)text.Length)) as JsonObject; }
            catch (System.Text.Json.JsonException) { }
            text.SetLength(0);
            if (message is not null)
                yield return message;
        }
    }

    public async Task Close(WebSocketCloseStatus status, string reason)
    {
        await _sending.WaitAsync();
        try
        {
            if (Socket.State is WebSocketState.Open or WebSocketState.CloseReceived)
                await Socket.CloseAsync(status, reason, CancellationToken.None);
        }
        catch (WebSocketException) { }
        finally { _sending.Release(); }
    }
}

/// <summary>A party: its members with their seats' tokens, its leader and the target the leader carries.</summary>
sealed class Party(string code)
{
    public const int Places = 8;
    int _next = 1;

    public string Code { get; } = code;
    public List<Member> Members { get; } = [];
    public int Leader { get; set; }
    public string? Target { get; set; }
    public int Version { get; set; }

    public Member Add(string name)
    {
        var member = new Member(_next++, name, Convert.ToHexString(RandomNumberGenerator.GetBytes(16)));
        Members.Add(member);
        return member;
    }

    /// <summary>The member whose number and token these are, or null.</summary>
    public Member? Seat(int? id, string? token) =>
        Members.FirstOrDefault(m => m.Id == id && token is not null && CryptographicOperations.FixedTimeEquals(Encoding.UTF8.GetBytes(m.Token), Encoding.UTF8.GetBytes(token)));

    /// <summary>The party's state, and for a member just seated its number and token.</summary>
    public JsonObject State(Member? seated = null)
    {
        var state = new JsonObject
        {
            ["code"] = Code,
            ["leader"] = Leader,
            ["members"] = new JsonArray([.. Members.Select(m => new JsonObject { ["id"] = m.Id, ["name"] = m.Name, ["at"] = m.At })]),
            ["target"] = Target,
            ["version"] = Version,
        };
        if (seated is not null)
        {
            state["member"] = seated.Id;
            state["token"] = seated.Token;
        }
        return state;
    }
}

sealed class Member(int id, string name, string token)
{
    public int Id { get; } = id;
    public string Name { get; } = name;
    public string Token { get; } = token;
    public string? At { get; set; }
}
