/*
 * Keeps one list of game servers, keyed by address or relay room, gathered from a master server's
 * HTTP list, the player's favourites and history, LAN broadcasts and direct queries. Refresh
 * starts a master fetch and sends queries. Update is called repeatedly with the same clock: it
 * takes in a finished fetch and every query answer, clears the ping of servers that fall silent,
 * re-queries on a timer and reports whether anything changed. Merge folds each sighting into the
 * existing entry by OR-ing its sources. A null query client turns off all querying, leaving only
 * master and book entries.
 */
using System.Threading;

namespace FentaTec.Net.Browsing;

public sealed class ServerBrowser(ServerBrowserOptions options, NetQueryClient query, ServerBook book) : IDisposable
{
    private readonly ServerBrowserOptions _options = options ?? throw new ArgumentNullException(nameof(options));
    private readonly NetQueryClient _query = query;
    private readonly ServerBook _book = book ?? throw new ArgumentNullException(nameof(book));
    /// <summary>
    /// One entry per key, and entries are never edited in place: every change stores a replacement
    /// built with a with-expression.
    /// </summary>
    private readonly Dictionary<string, BrowserServer> _servers = new(StringComparer.Ordinal);
    /// <summary>
    /// The master fetch in flight, if any, and the source that cancels it; Refresh replaces both
    /// only after the previous fetch has finished.
    /// </summary>
    private Task<List<BrowserServer>>? _fetch;
    private CancellationTokenSource? _cancel;
    /// <summary>
    /// Starts at negative infinity so that, with a query client, the first Update always
    /// re-queries, whatever the clock reads.
    /// </summary>
    private double _lastQuery = double.NegativeInfinity;
    /// <summary>
    /// When each key last answered. Only keys listed here can go silent, because a missing key is
    /// read as having answered just now.
    /// </summary>
    private readonly Dictionary<string, double> _answeredAt = new(StringComparer.Ordinal);

    /// <summary>
    /// Multiple of RequerySeconds after the last answer at which a server counts as silent; with
    /// RequerySeconds at 2 that is 7 seconds.
    /// </summary>
    private const double SilentAsks = 3.5;

    public IEnumerable<BrowserServer> Servers => _servers.Values;
    public bool IsFetching => _fetch is { IsCompleted: false };
    /// <summary>
    /// Set when a fetch fails and cleared by the next successful one; a fetch still running leaves
    /// it as it was.
    /// </summary>
    public string? MasterError { get; private set; }
    public ServerBook Book => _book;

    public void Refresh(double now)
    {
        // No second fetch starts while one is running, so repeated calls do not stack requests.
        if (_options.Master is { } master && !IsFetching)
        {
            // The old source belongs to a finished fetch, so disposing it cannot cancel anything
            // still running.
            _cancel?.Dispose();
            _cancel = new CancellationTokenSource();
            _fetch = FetchAsync(master, _options.Title, _options.Protocol, _cancel.Token);
        }

        foreach (var (booked, source) in _book.Favourites.Select(f => (f, BrowserSource.Favourite))
                                              .Concat(_book.History.Select(h => (h, BrowserSource.History))))
        {
            // Booked relay rooms are skipped here; TakeMasterList adds them only while the master
            // still lists them, and tags them from the book at that point.
            if (!IsRoom(booked.Key))
            {
                Merge(Booked(booked, source));
            }
        }

        // Answers to this broadcast and to QueryAll are only read later, in Update.
        _query?.QueryLocalNetwork(_options.LanPort, now);
        QueryAll(now);
    }

    public bool Update(double now)
    {
        var changed = false;
        // A finished fetch is handled once, and clearing _fetch lets the next Refresh start
        // another.
        if (_fetch is { IsCompleted: true } done)
        {
            _fetch = null;
            if (done.IsCompletedSuccessfully)
            {
                MasterError = null;
                TakeMasterList(done.Result);
                // Servers new from the master have not been asked yet, so they are queried at once
                // instead of waiting for the timer.
                QueryAll(now);
            }
            else
            {
                // A cancelled fetch, including one ended by the HTTP timeout, has no exception, so
                // it gets the fallback text.
                MasterError = done.Exception?.GetBaseException().Message ?? "the master server did not answer";
            }
            changed = true;
        }

        if (_query is { } query)
        {
            query.Update(now);
            while (query.TryReceive(out var response))
            {
                // Answers that fail to decode or name another title are dropped without touching
                // the list.
                var info = _options.Decode(response.Info);
                if (info is not null && string.Equals(info.Title, _options.Title, StringComparison.Ordinal))
                {
                    var key = BrowserServer.KeyOf(response.Address);
                    // A known entry keeps its sources and gains Lan only for a loopback or
                    // private-range address. An unknown one is created with Lan as its only
                    // source, no room and an empty region.
                    var merged = _servers.TryGetValue(key, out var existing)
                        ? existing with { Info = info, Ping = response.Ping,
                                          Sources = existing.Sources | (IsLocal(response.Address) ? BrowserSource.Lan : 0) }
                        : new BrowserServer(key, response.Address, null, info,
                                            string.Empty, BrowserSource.Lan, response.Ping);
                    _servers[key] = merged;
                    _answeredAt[key] = now;
                    changed = true;
                }
            }

            // Walks a snapshot so that entries can be replaced during the scan.
            foreach (var (key, server) in _servers.ToArray())
            {
                // Example: with RequerySeconds at 2 and the last answer at 10.0, at 17.1 the gap
                // of 7.1 is over 7. The ping is cleared and the answer time is forgotten.
                if (server.Answered && now - _answeredAt.GetValueOrDefault(key, now) > _options.RequerySeconds * SilentAsks)
                {
                    _servers[key] = server with { Ping = null };
                    _answeredAt.Remove(key);
                    changed = true;
                }
            }

            // QueryAll restamps _lastQuery, so this timer fires at most once per RequerySeconds.
            if (now - _lastQuery >= _options.RequerySeconds)
            {
                QueryAll(now);
            }
        }

        return changed;
    }

    /// <summary>
    /// Adds a placeholder with no sources under the given name, asks the address directly and
    /// returns the key to find it by. An existing entry keeps its own info, because the
    /// placeholder's map is empty.
    /// </summary>
    public string Watch(NetAddress address, string name, double now)
    {
        var key = BrowserServer.KeyOf(address);
        Merge(new BrowserServer(key, address, null,
                                new BrowserInfo(_options.Title, name, string.Empty, string.Empty, 0, 0, false, string.Empty, true),
                                string.Empty, BrowserSource.None));
        _query?.Query(address, now);
        return key;
    }

    public void Played(BrowserServer server)
    {
        ArgumentNullException.ThrowIfNull(server);
        _book.Played(server.Key, server.Info.Name);
        // The stored entry becomes the passed record plus the flag, so the caller's copy replaces
        // whatever the list held for that key.
        _servers[server.Key] = server with { Sources = server.Sources | BrowserSource.History };
    }

    public void SetFavourite(BrowserServer server, bool favourite)
    {
        ArgumentNullException.ThrowIfNull(server);
        _book.SetFavourite(server.Key, server.Info.Name, favourite);
        // Clearing only the Favourite bit leaves the entry listed, even when no source remains.
        _servers[server.Key] = server with
        {
            Sources = favourite ? server.Sources | BrowserSource.Favourite
                                : server.Sources & ~BrowserSource.Favourite
        };
    }

    public void Dispose()
    {
        // Only the master fetch is cancelled; the query client and the book are not disposed here.
        _cancel?.Cancel();
        _cancel?.Dispose();
    }

    /// Reads the master's server list and keeps what belongs to this game.
    public static List<BrowserServer> ReadMasterList(System.Text.Json.Nodes.JsonNode? list,
                                                     string title, string protocol = "")
    {
        var servers = new List<BrowserServer>();
        // A null or non-object root, or one without a servers array, gives an empty result.
        var array = (list is System.Text.Json.Nodes.JsonObject root ? root["servers"] as System.Text.Json.Nodes.JsonArray : null)
                 ?? new System.Text.Json.Nodes.JsonArray();
        foreach (var node in array)
        {
            // Entries that are not objects, or whose title is not an exact ordinal match, are
            // skipped.
            if (node is not System.Text.Json.Nodes.JsonObject listed || (string?)listed["title"] != title)
            {
                continue;
            }

            var room = (string?)listed["room"];
            // Room codes are upper-cased so that keys for one room match whatever case the master
            // used; an empty room counts as none.
            if (room is { Length: > 0 })
            {
                room = room.ToUpperInvariant();
            }
            else
            {
                room = null;
            }
            // A missing port is passed to the parser as 0.
            var direct = NetAddress.TryParseIp((string?)listed["address"], (int?)listed["port"] ?? 0, out var parsed) ? parsed : (NetAddress?)null;
            // An entry with neither a direct address nor a room is dropped.
            if (direct is null && room is null)
            {
                continue;
            }

            // The name falls back to the room code. Compatibility is true when no protocol is
            // required; otherwise the listed protocol must match, ignoring case.
            var info = new BrowserInfo(title, (string?)listed["name"] ?? room ?? string.Empty,
                                       (string?)listed["map"] ?? string.Empty,
                                       (string?)listed["mode"] ?? string.Empty,
                                       (int?)listed["players"] ?? 0,
                                       (int?)listed["maxPlayers"] ?? 0,
                                       (bool?)listed["passworded"] ?? false,
                                       (string?)listed["version"] ?? string.Empty,
                                       protocol.Length == 0
                                       || string.Equals((string?)listed["protocol"], protocol, StringComparison.OrdinalIgnoreCase));
            // The address key wins when both exist. Example: only room "ab12" gives
            // KeyOfRoom("AB12").
            var key = direct is { } d ? BrowserServer.KeyOf(d) : BrowserServer.KeyOfRoom(room!);
            servers.Add(new BrowserServer(key, direct, room, info,
                                          (string?)listed["region"] ?? string.Empty,
                                          BrowserSource.Internet));
        }
        return servers;
    }

    /// Turns a remembered server back into its udp address. False for relay rooms
    /// and for any key that isn't one this program wrote, even though the list
    /// that supplies keys is user data.
    public static bool TryAddressOf(string? key, out NetAddress address)
    {
        address = default;
        if (key is null || !key.StartsWith("udp:", StringComparison.Ordinal))
        {
            return false;
        }

        var rest = key["udp:".Length..];
        // The split is at the last colon, so the port is always the final part. A colon at index 0
        // means an empty host, which fails.
        var colon = rest.LastIndexOf(':');
        // NumberStyles.None accepts digits only: no sign, spaces or separators.
        if (colon <= 0 || !int.TryParse(rest[(colon + 1)..],
            System.Globalization.NumberStyles.None, System.Globalization.CultureInfo.InvariantCulture, out var port))
        {
            return false;
        }

        var host = rest[..colon];
        if (host == "loopback")
        {
            address = NetAddress.Loopback(port);
            return true;
        }

        // An ipv6 host comes out of its brackets, which is all the parser will take;
        // anything else goes to it as is and fails if it was never a host at all.
        if (host is ['[', .., ']'] &&
            host.Length == 34 &&
            UInt128.TryParse(host[1..33],
                System.Globalization.NumberStyles.HexNumber, System.Globalization.CultureInfo.InvariantCulture, out var ip))
        {
            // Thirty-two hex digits between the brackets fill the whole 128-bit host value.
            address = new NetAddress(NetAddressKind.Ip, ip, port);
            return true;
        }

        return NetAddress.TryParseIp(host, port, out address);
    }

    /// <summary>
    /// One client is shared by every browser. A stalled master ends in a cancelled fetch after 10
    /// seconds.
    /// </summary>
    private static readonly System.Net.Http.HttpClient Http = new() { Timeout = TimeSpan.FromSeconds(10) };

    private static async Task<List<BrowserServer>> FetchAsync(Uri master, string title, string protocol, CancellationToken cancel)
    {
        var text = await Http.GetStringAsync(new Uri(master, "/v1/servers?title=" + Uri.EscapeDataString(title)), cancel).ConfigureAwait(false);
        // JSON and read errors fault the returned task, and Update shows them through MasterError.
        return ReadMasterList(System.Text.Json.Nodes.JsonNode.Parse(text), title, protocol);
    }

    /// <summary>
    /// Drops or downgrades stale master entries, then merges in every listed server.
    /// </summary>
    internal void TakeMasterList(IReadOnlyList<BrowserServer> listed)
    {
        var fresh = new HashSet<string>(listed.Select(s => s.Key), StringComparer.Ordinal);
        foreach (var (key, server) in _servers.ToArray())
        {
            // Rooms missing from the new list are removed, even when they are favourites or
            // history. An address-keyed server stays while another source claims it:
            // Internet|Favourite becomes Favourite, while Internet alone is removed.
            if (!fresh.Contains(key) && (IsRoom(key) || server.Sources.HasFlag(BrowserSource.Internet)))
            {
                var kept = server.Sources & ~BrowserSource.Internet;
                if (kept == BrowserSource.None || IsRoom(key))
                {
                    _servers.Remove(key);
                }
                else
                {
                    _servers[key] = server with { Sources = kept };
                }
            }
        }

        foreach (var server in listed)
        {
            // Only room entries take their book flags here, because Refresh never merges booked
            // rooms.
            var source = (_book.IsFavourite(server.Key) ? BrowserSource.Favourite : BrowserSource.None)
                       | (_book.History.Any(h => h.Key == server.Key) ? BrowserSource.History : BrowserSource.None);
            Merge(IsRoom(server.Key) ? server with { Sources = server.Sources | source } : server);
        }
    }

    /// <summary>
    /// The prefix comes from KeyOfRoom with an empty code, so it follows whatever form that method
    /// gives room keys.
    /// </summary>
    private static bool IsRoom(string key) => key.StartsWith(BrowserServer.KeyOfRoom(string.Empty), StringComparison.Ordinal);

    private BrowserServer Booked(BookedServer booked, BrowserSource source)
    {
        var address = TryAddressOf(booked.Key, out var parsed) ? (NetAddress?)parsed : null;
        // A key that is neither a udp address nor a room: key leaves both null, so QueryAll never
        // asks it.
        var room = booked.Key.StartsWith("room:", StringComparison.Ordinal) ? booked.Key["room:".Length..] : null;
        // The map is empty, so Merge never lets this info replace other info.
        var info = new BrowserInfo(_options.Title, booked.Name, string.Empty, string.Empty, 0, 0, false, string.Empty, true);
        return new BrowserServer(booked.Key, address, room, info, string.Empty, source);
    }

    /// <summary>
    /// The address, the ping and any field not named below keep their existing values. Example: a
    /// favourite placeholder followed by a master entry with a map takes the master's info, until
    /// an answer marks the entry answered.
    /// </summary>
    private void Merge(BrowserServer heard)
    {
        if (_servers.TryGetValue(heard.Key, out var existing))
        {
            // Anything gathered about a server before its answer came in is replaced
            // once one arrives; after that the answer is the only thing that counts.
            _servers[heard.Key] = existing with
            {
                Room = existing.Room ?? heard.Room,
                Region = existing.Region.Length > 0 ? existing.Region : heard.Region,
                Info = existing.Answered || heard.Info.Map.Length == 0 ? existing.Info : heard.Info,
                Sources = existing.Sources | heard.Sources
            };
        }
        else
        {
            _servers[heard.Key] = heard;
        }
    }

    private void QueryAll(double now)
    {
        if (_query is null)
        {
            return;
        }
        // Stamped even when no entry has an address, so Update's timer restarts from here.
        _lastQuery = now;
        foreach (var server in _servers.Values)
        {
            // Room-only entries have no address and are never queried directly.
            if (server.Address is { } address)
            {
                _query.Query(address, now);
            }
        }
    }

    /// <summary>
    /// Loopback always counts as local; other non-IPv4 addresses never do.
    /// </summary>
    private static bool IsLocal(NetAddress address) => address.Kind switch
    {
        NetAddressKind.Loopback => true,
        _ when !address.IsIPv4 => false,
        var _ => Ipv4Local(address.Host)
    };

    /// Whether an IPv4 host lies in a loopback, private or link-local range.
    private static bool Ipv4Local(UInt128 host)
    {
        var n = (uint)host;
        var a = (byte)(n >> 24);
        var b = (byte)(n >> 16);
        return a == 10 || a == 127 || a == 172 && b is >= 16 and <= 31 || a == 192 && b == 168 || a == 169 && b == 254;
    }
}
