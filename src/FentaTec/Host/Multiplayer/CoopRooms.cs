/*
 * Manages the local player's multiplayer presence: hosting a room session, joining a room by code
 * or a browsed server by address, launching a local dedicated server, and keeping the server
 * browser's rows up to date. Join paths never connect straight away. They record pending state (a
 * directory lookup in _finding, or a browser row to wait for in _waitingFor), and Update, which
 * must be called regularly, resolves that state into a session. A joined client's mission is held
 * in _startWhenReady until the server's files are ready. At most one session is held at a time,
 * and Leave disposes it before any new one begins.
 */
using System.Diagnostics;
using System.Globalization;
using FentaTec.Core.Configuration;
using FentaTec.Core.Diagnostics;
using FentaTec.Core.Titles;
using FentaTec.Frontend;
using FentaTec.Game.Multiplayer;
using FentaTec.Game.Multiplayer.Modes;
using FentaTec.Net;
using FentaTec.Net.Browsing;
using FentaTec.Net.Rooms;

namespace FentaTec.Host.Multiplayer;

/// <summary>Turns "host this" / "join this" into a <see cref="HostedSession"/> or a <see cref="SessionClient"/> started by the right room mode.</summary>
internal sealed class CoopRooms : ICoopRooms, IDisposable
{
    private const string LogCategory = "Room";
    private readonly IRtcPeerFactory _peers;
    private readonly Func<string> _titleId;
    private readonly Func<string> _playerName;
    private readonly Func<int> _difficulty;
    private readonly Func<string> _content;
    private readonly Action<IHostTickObserver?> _observe;
    private readonly Action<string?> _preview;
    private readonly Action<float> _turn;
    private readonly IFentaTecLogger _logger;
    private readonly string _version;
    /// <summary>
    /// Monotonic time base; every timestamp and timeout in this class is seconds read from it.
    /// </summary>
    private readonly Stopwatch _clock = Stopwatch.StartNew();
    /// <summary>
    /// The one live session, a HostedSession or SessionClient; it is owned here and disposed only
    /// through Leave.
    /// </summary>
    private IDisposable? _session;
    /// <summary>
    /// Pending room-directory lookup started by Join; Update polls it and turns the result into a
    /// session or a failure message.
    /// </summary>
    private Task<RoomListing?>? _finding;
    private string? _findingCode;
    private string? _findingServer;
    private ServerBrowser? _browser;
    private string? _browsing;
    private string? _listingError;
    private string? _failure;
    /// <summary>
    /// Mission waiting for a joined client's files; the third element is used as a flag meaning the
    /// game's tables have already been reloaded.
    /// </summary>
    private (int Mission, int Difficulty, bool IsCustom)? _startWhenReady;
    private ServerBook? _book;
    /// <summary>
    /// Browser row key, time the wait began, and its timeout: WaitSeconds when joining an
    /// unanswered row, ServerStartSeconds for a server launched here.
    /// </summary>
    private (string Key, double Tried, double Seconds)? _waitingFor;
    private const double WaitSeconds = 4;
    private const double ServerStartSeconds = 60;
    private IReadOnlyList<CoopRoomInfo> _rooms = [];
    /// <summary>
    /// First time each row key was listed, so Reachable can give each row its own answer window.
    /// </summary>
    private readonly Dictionary<string, double> _listedAt = [];
    private Process? _server;
    private DedicatedServerLaunch? _serverLaunch;
    /// <summary>
    /// Last time Update re-queried the awaited server, used to limit that to once a second.
    /// </summary>
    private double _askedServerAt;
    private const double AnswerSeconds = 4;

    /// <summary>
    /// Title, name, difficulty and content are read through delegates on each use, so later changes
    /// to them are picked up without rebuilding this object.
    /// </summary>
    public CoopRooms(IRtcPeerFactory peers, Func<string> titleId, Func<string> playerName, Func<int> difficulty, Func<string> content, Action<IHostTickObserver?> observe, Action<string?> preview, Action<float> turn, string version, IFentaTecLogger logger)
    {
        _peers = peers;
        _titleId = titleId;
        _playerName = playerName;
        _difficulty = difficulty;
        _content = content;
        _observe = observe;
        _preview = preview;
        _turn = turn;
        _version = version;
        _logger = logger;
    }

    /// <summary>
    /// When no predicate is set, HasArena reports true for every mission.
    /// </summary>
    public Func<int, bool>? Arenas { get; init; }

    /// <summary>Whether this title has a skirmish arena for the mission.</summary>
    public bool HasArena(int mission) => Arenas?.Invoke(mission) ?? true;

    /// <summary>Re-reads the game's tables once the server's shared files have arrived, before the mission is started.</summary>
    public Action? ReloadTables { get; set; }

    /// <summary>
    /// Runs at the start of every Update; an early return that leaves _startWhenReady set makes the
    /// next Update try again.
    /// </summary>
    private void StartWhenFilesReady()
    {
        if (_startWhenReady is not var (mission, difficulty, reloaded)) return;                                              // nothing waiting
        if (_session is not SessionClient client) { _startWhenReady = null; return; }                                        // the session was left before its files came
        if (client.Ended is not null) { _startWhenReady = null; return; }                                                    // the session has ended
        if (!client.FilesReady) { if (client.Ended is not null) _startWhenReady = null; return; }                            // still waiting for the server to say what is downloaded

        // Example: files become ready with changes and a reload hook is set, so the flag is set,
        // tables reload, and the next Update starts the mission; with no changes or no hook the
        // mission starts at once.
        if (!reloaded && client.Files?.TakeChanges() is (_, true) && ReloadTables is { } reload)
        {
            _logger.Information(LogCategory, "The server's shared files are in; the game's tables are read again before the mission.");
            _startWhenReady = (mission, difficulty, reloaded: true);
            reload();
            return;
        }
        _startWhenReady = null;
        Shell?.StartMission(mission, difficulty);
    }

    public IShellHost? Shell { get; set; }

    /// <summary>
    /// Cases are checked in order: a live session wins over a pending lookup, which wins over a
    /// pending server wait, and a stored failure shows only when nothing else is under way.
    /// </summary>
    public CoopStatus Status => _session switch
    {
        HostedSession hosted => hosted.RoomCode is { } code ? new(CoopPhase.Playing, code, true) : new(CoopPhase.Connecting, null, true),
        SessionClient client => client.Ended switch
        {
            { } error => new(CoopPhase.Failed, client.RoomCode, false, error),
            null when !client.FilesReady => new(CoopPhase.Connecting, client.RoomCode, false),
            null when client.IsRejoining => new(CoopPhase.Connecting, client.RoomCode, false),
            null when client.Room is null => new(CoopPhase.Playing, null, false),
            null => client.Room is { } room ? room.Status switch
            {
                RoomStatus.Closed => new(CoopPhase.Failed, room.Code, false, room.Error),
                RoomStatus.Open => new(CoopPhase.Playing, room.Code, false),
                _ => new(CoopPhase.Connecting, room.Code, false),
            } : new(CoopPhase.Playing, null, false),
        },
        _ when _finding is not null => new(CoopPhase.Connecting, _findingCode, false),
        _ when _waitingFor is not null => new(CoopPhase.Connecting, null, false),
        _ => _failure is not null ? new(CoopPhase.Failed, null, false, _failure) : new(CoopPhase.None, null, false),
    };

    public IReadOnlyList<CoopRoomInfo> Listing => _rooms;

    public string? ListingError => _listingError;

    /// <summary>
    /// The title's protocol id as 16 lowercase hex digits; it is given to the browser and compared
    /// with a found room's protocol in Update.
    /// </summary>
    private string Protocol => MultiplayerProtocol.IdFor(_titleId()).ToString("x16", CultureInfo.InvariantCulture);

    /// <summary>
    /// Leaves any current session first; versus modes allow 15 players and anything else is hosted
    /// as coop with 3, and the host's mission starts immediately rather than waiting for files.
    /// </summary>
    public void Host(int missionId, int difficulty, bool listed, string mode = "coop")
    {
        Leave();
        var versus = ArenaLevel.IsVersus(mode);
        var arguments = new SessionArguments(null, false, 0, _playerName(), _playerName() + "'s game", versus ? 15 : 3, string.Empty, versus ? mode : "coop", null, true, listed, "");
        Begin(RoomSessions.Start(arguments, _titleId(), missionId, _version, _peers, _logger, _content()));
        Shell?.StartMission(missionId, difficulty);
    }

    public void Join(string code)
    {
        Leave();
        if (string.IsNullOrWhiteSpace(code)) { _failure = "enter the room's code"; return; }
        if (_browser?.Servers.FirstOrDefault(s => s.Key == code) is { } listed)                                          // pick a row on screen: connect straight to the map and mode it already names, no second lookup
        {
            _browser.Played(listed);
            if (listed.Address is { } address && OpenUdp is { } openUdp)
            {
                if (!listed.Answered)                                                                                                    // not spoken to before: speak now, and join when the server says what it is
                {
                    // The row is queried now; Update joins once it answers, or fails once 4
                    // seconds pass without an answer.
                    _waitingFor = (listed.Key, _clock.Elapsed.TotalSeconds, WaitSeconds);
                    _browser.Refresh(_clock.Elapsed.TotalSeconds);
                    return;
                }
                JoinServer(listed, address, openUdp);
                return;
            }
            // A row without an address falls back to a room-code lookup, and its name is kept so a
            // closed room can be reported by name.
            if (listed.Room is not { } roomCode) { _failure = "that server can't be reached from this build"; return; }
            code = roomCode;
            _findingServer = listed.Info.Name;
        }
        // Codes are trimmed and upper-cased, so " ab12 " is looked up as "AB12".
        _findingCode = code.Trim().ToUpperInvariant();
        _finding = RoomDirectory.FindAsync(RoomTransport.DefaultMaster, _findingCode);
    }

    /// <summary>
    /// Rejects passworded, incompatible and unusable rows with a message; the row's map text is the
    /// mission number, so "7" gives mission 7 while "0" or "arena" fails.
    /// </summary>
    private void JoinServer(BrowserServer line, NetAddress address, Func<int, INetTransport> open)
    {
        if (line.Info.Passworded) { _failure = "that server asks a password; join it with -connect and -password"; return; }
        if (!line.Info.Compatible) { _failure = $"that server runs another version ({line.Info.Version})"; return; }
        if (!int.TryParse(line.Info.Map, NumberStyles.Integer, CultureInfo.InvariantCulture, out var mission) || mission <= 0) { _failure = "that server's map isn't one this game has"; return; }

        var request = new JoinRequest(_playerName(), _version, string.Empty, _content(), PlayerSkins.Of(PlayerSkins.Chosen.Value).Id);
        // The same transport factory is handed over as the reopen callback, so the client can get
        // a fresh transport later.
        Begin(new SessionClient(open(0), address, request, _titleId(), _logger, reopen: () => open(0)) { Mode = line.Info.Mode });
        _logger.Information(LogCategory, $"Joining {line.Info.Name} at {address} on mission {mission} ({line.Info.Mode}).");
        // The mission does not start here: StartWhenFilesReady starts it later at the difficulty
        // current at join time.
        _startWhenReady = (mission, _difficulty(), IsCustom: false);
    }

    /// <summary>Joins whatever the text names — a room code or a server's address — and watches an address in the browser so it can be reached again.</summary>
    public void Follow(string target)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(target);
        // The address is only watched when a UDP transport can be opened; either way Join decides
        // how the text is reached.
        if (ServerBrowser.TryAddressOf(target, out var address) && OpenUdp is not null) Browser().Watch(address, target, _clock.Elapsed.TotalSeconds);
        Join(target);
    }

    /// <summary>
    /// Clears every pending join, wait and failure message, and detaches the tick observer before
    /// disposing the session; a dedicated server launched here keeps running until StopServer.
    /// </summary>
    public void Leave()
    {
        _waitingFor = null;
        _finding = null;
        _findingCode = null;
        _findingServer = null;
        _failure = null;
        _startWhenReady = null;
        if (_session is not null) { _observe(null); _session.Dispose(); _session = null; }
    }

    public IReadOnlyList<string> Players => ((_session as HostedSession)?.Players) ?? [];

    public void Kick(string name) => (_session as HostedSession)?.Kick(name);

    public bool CanRetryFromCheckpoint => (_session as HostedSession)?.CanRetryFromCheckpoint == true;

    public void RetryFromCheckpoint() => (_session as HostedSession)?.RetryFromCheckpoint();

    public void RefreshListing() => Browser().Refresh(_clock.Elapsed.TotalSeconds);

    public Func<int, INetTransport>? OpenUdp { get; set; }

    /// <summary>Where the favourites-and-recents file lives.</summary>
    public string? BookPath { get; set; }

    public void SetFavourite(string code, bool favourite)
    {
        // The listing is rebuilt at once so the favourite mark shows without waiting for the next
        // browser change.
        if (Browser().Servers.FirstOrDefault(s => s.Key == code) is { } server) { _browser!.SetFavourite(server, favourite); _rooms = Lines(); }
    }

    /// <summary>
    /// Both read the first entry of the book's history, or null when it is empty.
    /// </summary>
    public string? LastPlayed => Browser().Book.History is [{ } last, ..] ? last.Name : null;
    public DateTimeOffset? LastPlayedAt => Browser().Book.History is [{ } last, ..] ? last.At : null;

    public void Reconnect()
    {
        if (Browser().Book.History is not [{ } last, ..]) return;
        _browser!.Refresh(_clock.Elapsed.TotalSeconds);                                                                  // the row might be a recent one not seen yet
        // Example: a history key "room:AB12" that no current row carries is joined as "AB12"
        // through the directory; otherwise the key itself is passed so Join can match the row.
        Join(last.Key.StartsWith("room:", StringComparison.Ordinal) && _browser.Servers.All(s => s.Key != last.Key) ? last.Key[5..] : last.Key);          // a code reaches a master's listing, which is what a game on the room protocol puts itself in
    }

    public void QuickPlay()
    {
        // Without a suitable server the method leaves any session, shows a message and asks for a
        // fresh listing.
        if (BrowserFilter.QuickPlay(Browser().Servers, "") is { } server) { Join(server.Key); return; }
        Leave();
        _failure = "no open game to join right now; host one, or refresh the list";
        RefreshListing();
    }

    /// <summary>
    /// Built lazily and rebuilt when the title changes; the old browser is disposed but the same
    /// ServerBook is passed on.
    /// </summary>
    private ServerBrowser Browser()
    {
        var title = _titleId();
        if (_browser is null || _browsing != title)                                                                      // a new game's servers are another list; the book it came with stays, it's the player's
        {
            _browser?.Dispose();
            _browsing = title;
            _book ??= new ServerBook(BookPath);
            // Direct UDP queries are only possible when OpenUdp is set; without it the browser
            // gets no UDP querier, only the master listing.
            _browser = new(new(RoomTransport.DefaultMaster, title, Decode) { Version = _version, Protocol = Protocol }, OpenUdp is { } open ? new(open(0), MultiplayerProtocol.IdFor(title)) : null, _book);
        }
        return _browser;
    }

    public Func<string?>? GamePath { get; set; }

    /// <summary>
    /// Hosting a server needs both a UDP transport and a server executable found in the
    /// executable's directory.
    /// </summary>
    public bool CanHostServer => OpenUdp is not null && DedicatedServerLaunch.FindServer(SettingsPaths.ExecutableDirectory) is not null;

    /// <summary>
    /// Null unless a server was launched here; once the process has exited it reports the exit code
    /// and where the log folder is.
    /// </summary>
    public string? ServerStatus => _server is { } server && _serverLaunch is { } launch
        ? server.HasExited ? $"The server stopped (exit code {server.ExitCode}); its log is in {ServerFolder(launch.Title)}."
                           : string.Create(CultureInfo.InvariantCulture, $"Your server plays {launch.Mode.ToUpperInvariant()} on port {launch.Port}{(launch.Public ? ", listed" : string.Empty)}.")
        : null;

    /// <summary>
    /// Any earlier server and session are stopped first; an executable or launch failure only sets
    /// _failure and returns.
    /// </summary>
    public void HostServer(int missionId, string mode, bool listed)
    {
        StopServer();
        Leave();
        var server = DedicatedServerLaunch.FindServer(SettingsPaths.ExecutableDirectory);
        if (server is null) { _failure = "this build has no dedicated server beside it"; return; }
        // The port and the player cap are a fresh server configuration's own.
        var defaults = new Dedicated.ServerConfig();
        var launch = new DedicatedServerLaunch { Title = _titleId(), Name = $"{_playerName()}'s server", Port = defaults.Port, MaxPlayers = defaults.MaxPlayers, Mission = missionId, Mode = mode, Public = listed, GamePath = GamePath?.Invoke() };
        try { _server = launch.Start(server, ServerFolder(launch.Title)); _serverLaunch = launch; }
        catch (Exception error) when (error is IOException or UnauthorizedAccessException or InvalidOperationException or System.ComponentModel.Win32Exception) { _failure = $"the server didn't start: {error.Message}"; return; }
        _logger.Information(LogCategory, $"Started a dedicated server ({server}) for mission {missionId}, {mode}, on port {launch.Port}.");
        var spoken = default(NetAddress);
        // The new server is reached on the loopback address at its configured port.
        NetAddress.TryParseIp("127.0.0.1", launch.Port, out spoken);
        var line = Browser().Watch(spoken, launch.Name, _clock.Elapsed.TotalSeconds);                                    // watched like anyone else's server: a row, a "connecting" once it's spoken to, and joined when it answers
        // The 60-second window allows for startup; Update also ends the wait early if the process
        // exits.
        _waitingFor = (line, _clock.Elapsed.TotalSeconds, ServerStartSeconds);
    }

    public void StopServer()
    {
        if (_server is not { } server) return;
        // The stop call is given 3000, then the process handle is disposed and the launch details
        // are cleared so ServerStatus returns null.
        DedicatedServerLaunch.Stop(server, 3000);
        server.Dispose();
        _server = null;
        _serverLaunch = null;
    }

    private static string ServerFolder(string title) => DedicatedServerLaunch.FolderFor(title);

    /// <summary>
    /// Converts a query answer into browser info, or null when ServerInfo cannot decode the bytes.
    /// </summary>
    private static BrowserInfo? Decode(byte[] info)
    {
        if (ServerInfo.Decode(info) is not { } server) return null;
        return new(server.TitleId, server.Name, server.Map, server.Mode, server.Players, server.MaxPlayers, server.HasPassword, server.Version, server.IsCompatibleWith(21));
    }
    /// <summary>
    /// Rows without an address, or rows with a room code, always count as reachable. Example for
    /// the rest: a row first listed at t=10 stays reachable until t=14 unless it has answered.
    /// </summary>
    private bool Reachable(BrowserServer server, double now)
    {
        if (server.Address is null || server.Room is not null) return true;
        if (OpenUdp is null) return false;
        if (!_listedAt.TryGetValue(server.Key, out var since)) _listedAt[server.Key] = since = now;                      // the wait starts with the row, not the process
        return server.Answered || now - since < AnswerSeconds;                                                           // after that, an unanswered server counts as unreachable
    }

    /// <summary>
    /// A map that is not a number becomes mission 0 in the listing, since the parse result is
    /// discarded.
    /// </summary>
    private CoopRoomInfo[] Lines()
    {
        var now = _clock.Elapsed.TotalSeconds;
        return new BrowserFilter().Apply(_browser?.Servers ?? [])
            .Select(s =>
            {
                _ = int.TryParse(s.Info.Map, NumberStyles.Integer, CultureInfo.InvariantCulture, out var map);
                // Ping is held in seconds and shown in whole milliseconds, so 0.0427 becomes 43.
                return new CoopRoomInfo(s.Key, s.Info.Name, map, s.Info.Players, s.Info.MaxPlayers, s.Info.Passworded) { Mode = s.Info.Mode, PingMs = s.Ping is { } seconds ? (int)Math.Round(seconds * 1000) : null,
                    Region = s.Region, Dedicated = s.Address is not null && s.Sources.HasFlag(BrowserSource.Internet), Lan = s.Sources.HasFlag(BrowserSource.Lan),
                    Favourite = s.Sources.HasFlag(BrowserSource.Favourite), Recent = s.Sources.HasFlag(BrowserSource.History),
                    Compatible = s.Info.Compatible, Reachable = Reachable(s, now) };
            }).ToArray();
    }

    /// <summary>
    /// Order matters: pending files are checked first, then the server wait, then the browser and
    /// listing, and the directory lookup last, since its failures return early.
    /// </summary>
    public void Update()
    {
        StartWhenFilesReady();
        if (_waitingFor is { } waiting && _browser is { } watching)
        {
            // An answered row with an address ends the wait and joins right away.
            if (watching.Servers.FirstOrDefault(s => s.Key == waiting.Item1) is { Answered: true, Address: { } welcomed } live && OpenUdp is { } openUdp)
            {
                _waitingFor = null;
                JoinServer(live, welcomed, openUdp);                                                                     // this one introduced itself: connect at once, the queries were only the way to ask
            }
            else if (_server is { HasExited: true } && waiting.Seconds == ServerStartSeconds) { _waitingFor = null; _failure = ServerStatus; }
            else if (_clock.Elapsed.TotalSeconds - waiting.Tried > waiting.Seconds) { _waitingFor = null; _failure = "that server didn't answer"; }
            else if (_clock.Elapsed.TotalSeconds - _askedServerAt >= 1 && ServerBrowser.TryAddressOf(waiting.Item1, out var address))                     // not so often as the transport pumps: a server starting takes a while, and this is the packet a person waits on
            {
                _askedServerAt = _clock.Elapsed.TotalSeconds;
                watching.Watch(address, watching.Servers.FirstOrDefault(s => s.Key == waiting.Item1)?.Info.Name ?? waiting.Item1, _askedServerAt);
            }
        }
        var browser = _browser;
        var changed = browser is not null && browser.Update(_clock.Elapsed.TotalSeconds);
        var clock = _clock.Elapsed.TotalSeconds;
        var unanswered = _listedAt.Values.Any(since => clock - since < AnswerSeconds + 1);                               // keeps re-listing a little past the answer wait, so a row that never answers turns unreachable even when nothing arrives
        if (browser is not null && (changed || unanswered))
        {
            var listed = Lines();
            // The list is only replaced when its contents differ, so readers keep the same
            // reference while nothing changes.
            if (_rooms is null || !_rooms.SequenceEqual(listed)) _rooms = listed;
            // The error shows only when the master failed and nothing at all is listed, for
            // example when LAN or favourite rows are still present it stays null.
            _listingError = browser.MasterError is not null && listed.Length == 0 ? "couldn't reach the server list" : null;
        }
        if (_finding is { IsCompleted: true } done)
        {
            var code = _findingCode!;
            var serverName = _findingServer;
            _finding = null;
            _findingCode = null;
            _findingServer = null;
            // A faulted or cancelled lookup is reported as the list being unreachable, while a
            // null result means no such room.
            var room = done.IsCompletedSuccessfully ? done.Result : null;
            if (!done.IsCompletedSuccessfully) { _failure = "couldn't reach the room list"; return; }
            if (room is null) { _failure = serverName is null ? $"no room with the code {code}" : $"{serverName} can't be joined from this build right now; its room has closed"; return; }
            // A room for another title or protocol is refused before any session starts.
            if (room.Protocol != Protocol || room.Title != _titleId())
            {
                _failure = $"that room plays another game or version ({room.Title} {room.Version})";
                return;
            }
            if (room.Players >= room.MaxPlayers) { _failure = "that room is full"; return; }
            if (RoomDirectory.Mission(room) is not { } missionId) { _failure = "that room's mission isn't one this game has"; return; }
            // Joining passes the room code and does not host or list, unlike Host.
            var arguments = new SessionArguments(null, false, 0, _playerName(), string.Empty, 0, string.Empty, room.Mode, code, false, false, "");
            Begin(RoomSessions.Start(arguments, _titleId(), missionId, _version, _peers, _logger, _content()));
            _logger.Information(LogCategory, $"Joining room {code} on mission {missionId}.");
            _startWhenReady = (missionId, _difficulty(), IsCustom: false);
        }
    }

    public void PreviewLook(string? skinId) => _preview(skinId);
    public void TurnLook(float radians) => _turn(radians);

    /// <summary>
    /// Leaves the session, stops any launched server, then disposes the browser.
    /// </summary>
    public void Dispose()
    {
        Leave();
        StopServer();
        _browser?.Dispose();
    }

    /// <summary>
    /// The new session is handed to the tick observer when it implements IHostTickObserver;
    /// otherwise the observer is cleared with null.
    /// </summary>
    private void Begin(IDisposable session)
    {
        _session = session;
        _observe(session as IHostTickObserver);
    }
}
