namespace FentaTec.Host.Multiplayer;

using System.Diagnostics;
using System.Globalization;
using FentaTec.Core.Diagnostics;
using FentaTec.Core.Numerics;
using FentaTec.Game.Multiplayer;
using FentaTec.Game.Multiplayer.Modes;
using FentaTec.Game.Player;
using FentaTec.Net;
using FentaTec.Net.Browsing;
using FentaTec.Net.Identity;
using FentaTec.Net.Rooms;

/// <summary>
/// A match hosted from inside the game: the level runs here, and friends join over the
/// network directly or through a room.
/// </summary>
public sealed class HostedSession : IHostTickObserver, ISessionScoreboard, ISessionTalk, ISessionLook, ISessionHold, ISessionMode, IDemoSource, IDisposable
{
    string _mode;
    bool _rotatesMaps;
    Func<int, string, string>? _changeMap;
    const string LogCategory = "Session";

    readonly NetServer _net;
    readonly RoomTransport? _room;
    bool _announced;
    readonly HostedSessionOptions _options;
    readonly string _titleId;
    readonly int _tickRate;
    readonly IFentaTecLogger _logger;
    readonly Stopwatch _clock = Stopwatch.StartNew();
    readonly HashSet<int> _known = new();
    IReplicatedWorld? _world;
    object? _level;
    ServerSession? _session;
    ISessionFileSource? _files;
    readonly INetTransport _transport;
    double _diagnosedAt;
    int _ticksSinceDiagnosed;

    /// <summary>
    /// The longest the host holds the level for its players after announcing the next map;
    /// after that it goes on whether or not everyone is ready.
    /// </summary>
    const double LongestWaitSeconds = 30.0;

    /// <summary>When <see cref="AnnounceGoing" /> was called, in the session's clock.</summary>
    double? _goingSince;

    /// <summary>The hits the host lands and takes in its own match.</summary>
    readonly CombatFeedback _combat = new();

    bool _disposed;

    const int RecorderPort = 64998;
    const int RecorderClientPort = 64999;

    LoopbackNetwork? _loop;
    LoopbackTransport? _recorderLine;
    ClientSession? _recorder;
    float[] _noCommand = Array.Empty<float>();

    /// <summary>
    /// Ban filter. Given an address, returns the reason it is refused – or null.
    /// </summary>
    public Func<string, string?>? Banned { get; set; }

    /// <summary>
    /// Rcon. Given the slot, the player's name and a command, the lines the game answers with.
    /// </summary>
    public Func<int, string, string, IReadOnlyList<string>>? Rcon { get; set; }

    /// <summary>
    /// When set, a mode does not play its own map again at the end of a match; the rotation
    /// decides what comes next. Applies to the running mode too.
    /// </summary>
    public bool RotatesMaps
    {
        get => _rotatesMaps;
        set
        {
            _rotatesMaps = value;
            // The running mode is changed too, so the setting holds for the current match without
            // a restart.
            if (_session?.Mode is { } mode)
            {
                mode.PlaysAgain = !value;
            }
        }
    }

    /// <summary>This host takes part in the match itself, or only organises it.</summary>
    public bool IncludesHost => _options.IncludesHost;

    /// <summary>
    /// The rotation. Given the number of the next map and the current one, the map to go to.
    /// Set after construction, because only the game knows which missions there are.
    /// </summary>
    public Func<int, string, string>? ChangeMap
    {
        get => _changeMap;
        set
        {
            _changeMap = value;
            if (_session is { } session)
            {
                session.ChangeMap = value;
            }
        }
    }

    /// <summary>Seconds a player may stay idle before being kicked.</summary>
    public double IdleKickSeconds { get; set; }

    /// <summary>True when the running mode has finished its map.</summary>
    public bool IsMapOver => _session?.Mode.IsMapOver ?? false;

    /// <summary>True when the match has been decided and the map is over.</summary>
    public bool IsMatchDecided => _session is { } session && session.Mode.Flow.Phase == MatchPhase.Final;

    /// <summary>The maps the players may vote on for the next match.</summary>
    public void OfferMaps(IReadOnlyList<MapChoice> choices)
    {
        _session?.OfferMaps(choices);
    }

    /// <summary>The map the players voted for, if any.</summary>
    public MapChoice? TakeChosenMap()
    {
        return _session?.TakeChosenMap();
    }

    public string Map => _session?.Map ?? _options.Map;

    public string Name => _options.Name;

    public int MaxPlayers => _options.MaxPlayers;

    /// <summary>The connected players with their score, as the server list shows them.</summary>
    public IReadOnlyList<ServerPlayer> ServerPlayers
    {
        get
        {
            ServerSession? session = _session;
            if (session == null)
            {
                return Array.Empty<ServerPlayer>();
            }

            List<ServerPlayer> players = new();
            foreach (int slot in session.Clients)
            {
                MatchPlayer? player = session.Match.Players.GetValueOrDefault(slot);
                players.Add(new ServerPlayer(slot, session.NameOf(slot) ?? "?", session.PlayerIdOf(slot) ?? string.Empty, session.PingOf(slot), player?.Team ?? -1, player?.Kills ?? 0, player?.Deaths ?? 0, session.AddressIdOf(slot) ?? string.Empty));
            }

            return players;
        }
    }

    /// <summary>
    /// The mode. Takes effect when the mode is next started.
    /// </summary>
    public bool UseMode(string mode)
    {
        if (!GameModes.All.Contains(mode, StringComparer.OrdinalIgnoreCase))
        {
            return false;
        }

        // Stored lowercase so the mode name is the same however the caller wrote it.
        _mode = mode.ToLowerInvariant();
        return true;
    }

    /// <summary>Restarts the mode on the current level.</summary>
    public void PlayAgain()
    {
        ServerSession? session = _session;
        IReplicatedWorld? world = _world;
        if (session != null && world != null)
        {
            session.RestartMode(NewMode(world));
        }
    }

    /// <summary>Ends the running match.</summary>
    public void EndMatch()
    {
        _session?.EndMatch();
    }

    /// <summary>Where the players are, from the snapshot the server armed last.</summary>
    public IReadOnlyList<string> Where()
    {
        return _session?.Where() ?? Array.Empty<string>();
    }

    public string Teleport(string who, string to, double metres)
    {
        return _session?.Teleport(who, to, metres) ?? "No match is being played.";
    }

    public bool Remove(int slot, string reason)
    {
        // The name is looked up first so the log can show who was removed; an unknown slot returns
        // false and removes nobody.
        string? name = _session?.NameOf(slot);
        if (_session == null || name == null)
        {
            return false;
        }

        _logger.Information(LogCategory, $"{name} was removed: {reason}.");

        _session.Remove(slot, reason, true);
        return true;
    }

    /// <summary>Polls the session's connections; before a level is up, the socket alone, so the
    /// browser's queries are answered while the host has no session yet.</summary>
    public void Poll()
    {
        if (_session is { } session)
        {
            session.Poll(_clock.Elapsed.TotalSeconds);
        }
        else
        {
            _net.Update(_clock.Elapsed.TotalSeconds);
        }
    }

    /// <summary>The configured mode, replaying its map unless the host rotates maps.</summary>
    IGameMode NewMode(IReplicatedWorld world)
    {
        IGameMode mode = GameModes.For(_mode, world, _tickRate);
        // Every new mode, on start, restart or travel, takes the current rotation setting.
        mode.PlaysAgain = !RotatesMaps;
        return mode;
    }

    /// <summary>The session's content files, handed to the running session as well.</summary>
    public ISessionFileSource? Files
    {
        get => _files;
        set
        {
            _files = value;
            if (_session != null)
            {
                _session.Files = value;
            }
        }
    }

    public HostedSession(INetTransport transport, HostedSessionOptions options, string titleId, int tickRate, IFentaTecLogger logger)
    {
        _options = options ?? throw new ArgumentNullException(nameof(options));
        _titleId = titleId ?? throw new ArgumentNullException(nameof(titleId));
        _tickRate = tickRate;
        _logger = logger ?? throw new ArgumentNullException(nameof(logger));
        _room = transport as RoomTransport ?? (transport as MultiTransport)?.Part<RoomTransport>();
        _transport = transport;
        _mode = options.Mode;
        // The recorder's loopback line is folded into the transport before the server exists, so
        // Records is already known here and one extra slot is reserved for the recording client;
        // players still see MaxPlayers as the limit in Info.
        _net = new NetServer(WithRecorder(transport), new NetServerOptions
        {
            ProtocolId = MultiplayerProtocol.IdFor(titleId),
            ProtocolVersion = 21,
            MaxClients = options.MaxPlayers + (Records ? 1 : 0),
            Admit = Admit,
            Info = _ => Info().Encode(),
            MaxClientsPerAddress = options.MaxPerAddress,
        });
    }

    public string? RoomCode => _room?.Code;

    public NetAddress LocalAddress => _net.LocalAddress;

    public ServerSession? Session => _session;

    public Scoreboard? CurrentScoreboard => _session?.CurrentScoreboard();

    public int OwnHandedOver => _session?.HostHandedOver ?? 0;

    /// <summary>The host's own entity, when it plays along.</summary>
    public int? LocalEntity => _options.IncludesHost ? 0 : null;

    public string Title
    {
        get
        {
            string? code = _room?.Code;
            return code == null
                ? _options.Name + "  ·  " + MapName(_options.Map)
                : "Room " + code + "  ·  " + MapName(_options.Map);
        }
    }

    public string Place => MapName(_session?.Map ?? _options.Map);

    public bool Relayed => _room?.Relayed ?? false;

    /// <summary>Kills the host's own body in a versus mode.</summary>
    public bool KillOwn()
    {
        // Only in versus modes and only when the host plays along; otherwise nothing happens and
        // false is returned.
        if (!_options.IncludesHost || _world is not { } world || !ArenaLevel.IsVersus(Mode))
        {
            return false;
        }

        // Entity 1000 is the host's body in the world, the same one Spectate and MatchHud read by
        // that number.
        world.KillPlayer(1000);
        return true;
    }

    /// <summary>How far the host's own revive has come, in modes that revive.</summary>
    public float? OwnRevive => !_options.IncludesHost || !PlayerSides.Revivable(Mode)
        ? null
        : _world?.ReviveProgressOf(0);

    /// <summary>A mission number shown as "Mission n"; any other map name as it is.</summary>
    internal static string MapName(string map)
    {
        // Only whole numbers parsed with the invariant culture count as missions: "3" shows as
        // "Mission 3", while "3a" stays as it is.
        return int.TryParse(map, NumberStyles.Integer, CultureInfo.InvariantCulture, out int number)
            ? string.Create(CultureInfo.InvariantCulture, $"Mission {number}")
            : map;
    }

    public string OwnSkin => _options.HostSkin;

    /// <summary>Tells the players the next map, so they load it alongside the host.</summary>
    public void AnnounceGoing(string map)
    {
        ServerSession? session = _session;
        if (session == null)
        {
            return;
        }

        session.AnnounceGoing(map);
        // Marks the start of the hold; a later announcement restarts the wait.
        _goingSince = _clock.Elapsed.TotalSeconds;
        _logger.Information(LogCategory, $"Going on to {MapName(map)}; its players load it alongside.");
    }

    /// <summary>True while the host waits for its players to load the announced map.</summary>
    public bool HoldsLevel => _session is { EveryoneReady: false }
        && _goingSince is { } since
        && _clock.Elapsed.TotalSeconds - since < LongestWaitSeconds;

    /// <summary>Keeps the connections alive while the title does not tick.</summary>
    public void Pump(object title)
    {
        ServerSession? session = _session;
        if (session == null || _world == null)
        {
            return;
        }

        session.Receive(_clock.Elapsed.TotalSeconds, _world.CurrentTick);
        ReportJoinsAndDepartures();
        session.Flush(_clock.Elapsed.TotalSeconds);
        PumpRecorder();
    }

    /// <summary>
    /// Starts the session on the first level, follows the title to later ones, and receives
    /// the clients' commands before the tick.
    /// </summary>
    public void BeforeTitleTick(object title)
    {
        if (_session == null)
        {
            // Nothing starts until the title has a level; ticks before that do nothing at all, not
            // even receiving.
            if (title is not IReplicatedTitle opened || opened.Level == null)
            {
                return;
            }

            _world = opened.CreateReplicatedWorld(_options.IncludesHost);
            _level = opened.Level;

            // The host's name is passed only when it plays, so an organising host takes no player
            // slot.
            _session = new ServerSession(_net, _world, _tickRate, _options.Map, null, _options.IncludesHost ? _options.HostName : null, _options.HostSkin, null, MultiplayerProtocol.IdFor(_titleId))
            {
                Title = _titleId,
                UsesMoneySettings = true,
            };
            // Money rules are layered on the match's default rules, matching UsesMoneySettings
            // above.
            _session.Match.Rules = NetCVars.WithMoney(_session.Match.Rules);
            // Settings made before the level was up are handed over now; their setters pass later
            // changes on directly.
            _session.Files = Files;
            _session.Banned = Banned;
            _session.Rcon = Rcon;
            _session.ChangeMap = ChangeMap;
            _session.IdleKickSeconds = IdleKickSeconds;
            _session.Mode = NewMode(_world);
            MpLayout? layout = Layout?.ForMode(_session.Mode.Id);
            if (layout != null)
            {
                _world.UseLayout(layout);
                _session.Layout = layout;
            }

            _logger.Information(LogCategory, $"Playing {_session.Mode.Id} (asked for {_mode}).");
            // The recorder connects only once a world exists, because it needs the world's channel
            // count.
            StartRecorder();
            _logger.Information(LogCategory, _room != null
                ? "The level is up; players may join through the room."
                : $"The level is up; players may join on port {_net.LocalAddress.Port}.");
        }
        else if (title is IReplicatedTitle next && next.Level != null && !ReferenceEquals(next.Level, _level))
        {
            // A new mission was loaded: the session travels with it.
            _world = next.CreateReplicatedWorld(_options.IncludesHost);
            _level = next.Level;

            // A title that reports an empty map name keeps the session's current one, so the room
            // and the log never show a blank map.
            string map = next.Map.Length > 0 ? next.Map : _session.Map;
            _session.Travel(_world, map);

            // The mode restarts after Travel so it is built against the new world, and the layout
            // is looked up again because it depends on the mode's id.
            _session.RestartMode(NewMode(_world));
            _session.Layout = Layout?.ForMode(_session.Mode.Id);
            MpLayout? layout = _session.Layout;
            if (layout != null)
            {
                _world.UseLayout(layout);
            }

            // The wait for players ends once the new level is loaded, so HoldsLevel turns false
            // from here.
            _goingSince = null;
            // The count includes the host only when it plays; the map is passed so the room shows
            // where the match went.
            _room?.ReportState(_known.Count + (_options.IncludesHost ? 1 : 0), map);
            _logger.Information(LogCategory, $"The room goes on to {MapName(map)}; its players follow.");
        }

        // The room code may arrive after the level is up, so this is checked on every tick and
        // logged once.
        if (_room is { Code: { } code } && !_announced)
        {
            _announced = true;
            _logger.Information(LogCategory, $"Room code {code}: friends join with it, on the desktop or in the browser.");
        }

        // Received before the tick, so the clients' commands are current.
        _session.Receive(_clock.Elapsed.TotalSeconds, _world.CurrentTick);
        ReportJoinsAndDepartures();
    }

    /// <summary>The snapshot: everyone's state as the rules have left them.</summary>
    public void AfterTitleTick(object title)
    {
        // The world has already advanced past the tick the rules just ran, so the snapshot sent is
        // for the tick before the current one. Assumes BeforeTitleTick set up the world; with no
        // session the call is skipped entirely.
        _session?.Send(_clock.Elapsed.TotalSeconds, _world!.CurrentTick - 1);
        PumpRecorder();
        Diagnose();
    }

    /// <summary>
    /// Every two seconds, a line with the host's tick rate, its client count and whether it
    /// is relayed, followed by the session's own lines per client.
    /// </summary>
    void Diagnose()
    {
        // Ticks are counted every call, even without a session, so the first line's rate covers
        // the whole interval since the last report.
        _ticksSinceDiagnosed++;
        double now = _clock.Elapsed.TotalSeconds;
        double elapsed = now - _diagnosedAt;
        if (_session == null || elapsed < 2)
        {
            return;
        }

        // Example: 120 ticks counted over 2.0 s gives "60.0 ticks/s".
        _logger.Information("NetDiag", FormattableString.Invariant(
            $"host: {_ticksSinceDiagnosed / elapsed:F1} ticks/s, {_known.Count} client(s), relayed {_room?.Relayed ?? false}"));
        foreach (string line in _session.Diagnose(elapsed, address => NetDiagnostics.Route(_transport, address)))
        {
            _logger.Information("NetDiag", line);
        }

        // The window restarts only after a line is written; short or session-less calls leave it
        // running.
        _diagnosedAt = now;
        _ticksSinceDiagnosed = 0;
    }

    /// <summary>What a browser shows; everything needed to draw the line and offer a join.</summary>
    public ServerInfo Info() => new(_titleId, _options.Name, _session?.Map ?? _options.Map, _mode, _known.Count + (_options.IncludesHost ? 1 : 0), _options.MaxPlayers, _options.Password.Length > 0, _options.Version)
    {
        Protocol = 21,
    };

    /// <summary>The mode being played.</summary>
    public string Mode => _mode;

    /// <summary>The host's kill feed, fading on its own.</summary>
    public IReadOnlyList<KillNote> KillFeed => _session?.Feed.Shown(_clock.Elapsed.TotalSeconds) ?? Array.Empty<KillNote>();

    /// <summary>The host's own match banner.</summary>
    public MatchBanner? Banner => _session is { } session && _world is { } world
        ? session.CurrentMatch(world.CurrentTick).Banner(0)
        : null;

    /// <summary>Where a player stands on the host's machine.</summary>
    public Vector3d? PositionOfSlot(int slot) => _world?.PositionOf(slot);

    /// <summary>
    /// Whom the host watches on a versus spectator screen. Null when the host does not play,
    /// outside versus modes, and before the session has anything to follow.
    /// </summary>
    public SpectateTarget? Spectate(int pick)
    {
        if (_world is not { } world || CurrentScoreboard is not { } board
            || LocalEntity is not { } entity || !ArenaLevel.IsVersus(Mode))
        {
            return null;
        }

        double now = _clock.Elapsed.TotalSeconds;
        (int, double)? killedBy = _combat.KilledBy is (int killer, double at) ? (killer, now - at) : null;
        return Spectating.Pick(
            board,
            entity,
            GameModes.HasTeams(Mode),
            other => board.Lines.Where(l => l.Entity == other).Select(l => (int?)l.Slot).FirstOrDefault() is { } slot
                ? world.PositionOf(slot)
                : null,
            pick,
            killedBy,
            world.PositionOf(1000));
    }

    /// <summary>The read-only net console, one block of lines the HUD can draw.</summary>
    public IReadOnlyList<string> NetGraph
    {
        get
        {
            ServerSession? session = _session;
            if (session == null)
            {
                return Array.Empty<string>();
            }

            List<string> lines = new();
            lines.Add(string.Create(CultureInfo.InvariantCulture, $"HOSTING {session.Clients.Count()} {(session.Clients.Count() == 1 ? "PLAYER" : "PLAYERS")}   {_tickRate} TICKS/S"));
            lines.AddRange(session.Clients.Select(slot =>
                string.Create(CultureInfo.InvariantCulture, $"{session.NameOf(slot) ?? "?",-16}  {session.PingOf(slot)} ms")));
            return lines;
        }
    }

    /// <summary>
    /// The host's own combat feedback: the hits it landed and the damage it took.
    /// </summary>
    public CombatHud? Combat(Vector3d eye, Matrix3f view)
    {
        double now = _clock.Elapsed.TotalSeconds;
        if (_session is not { } session || _world == null)
        {
            return null;
        }

        // The host's combat events are drained from the session before drawing, so each hit
        // appears once.
        _combat.Take(session.TakeHostCombat(), 0, now);
        return _combat.Shown(now, eye, view, session.CurrentMatch(_world.CurrentTick));
    }

    /// <summary>The hits the host itself landed in the last tick.</summary>
    public void CreditHits(ShotTally own)
    {
        _combat.Credit = own;
        if (_session != null && _world != null)
        {
            _combat.Take(_session.TakeHostCombat(), 0, _clock.Elapsed.TotalSeconds);
        }
    }

    /// <summary>The host's own banner and split HUD, or nothing where the mode leaves that open.</summary>
    public MatchHud? MatchHud(Vector3d? ownPosition)
    {
        if (_session is not { } session || _world == null)
        {
            return null;
        }

        MatchState match = session.CurrentMatch(_world.CurrentTick);
        MatchHud? hud = FentaTec.Game.Multiplayer.Modes.MatchHud.Of(match, 0, CurrentScoreboard, LocalEntity, ownPosition, Layout, null, _world.HoldsBomb(1000));
        // The map vote is shown only once the map is over.
        return hud is { } ? hud with { MapVote = hud.Phase == MatchPhase.Final ? session.MapVote : null } : null;
    }

    /// <summary>The mode's own round state, as of the current tick.</summary>
    public ModeReport? ModeReport
    {
        get
        {
            ServerSession? session = _session;
            IReplicatedWorld? world = _world;
            return session != null && world != null ? session.Mode.Report(world.CurrentTick) : null;
        }
    }

    /// <summary>The level's multiplayer layout, applied per mode.</summary>
    public MpLayout? Layout { get; set; }

    /// <summary>Closes the socket and the recorder's line.</summary>
    public void Dispose()
    {
        // Disposing twice is harmless; the recorder's line is closed only when recording was set
        // up.
        if (!_disposed)
        {
            _disposed = true;
            _net.Dispose();
            _recorderLine?.Dispose();
        }
    }

    /// <summary>The names of the connected players.</summary>
    public IReadOnlyList<string> Players
    {
        get
        {
            ServerSession? session = _session;
            if (session == null)
            {
                return Array.Empty<string>();
            }

            List<string> names = new();
            names.AddRange(session.Clients.Select(session.NameOf).OfType<string>());
            return names;
        }
    }

    /// <summary>True when the world can retry from a checkpoint.</summary>
    public bool CanRetryFromCheckpoint => _world?.CanRetryFromCheckpoint ?? false;

    public void RetryFromCheckpoint() => _world?.RetryFromCheckpoint();

    /// <summary>Kicks a player by name.</summary>
    public void Kick(string name)
    {
        ServerSession? session = _session;
        if (session == null)
        {
            return;
        }

        // FirstOrDefault yields 0 when no name matches, so the name is checked again on that slot;
        // a miss then kicks no one, and a real slot 0 with that name still matches.
        int slot = session.Clients.FirstOrDefault(slot => session.NameOf(slot) == name);
        // Matches only the first connected player with exactly this name, compared ordinally.
        if (session.NameOf(slot) == name)
        {
            _logger.Information(LogCategory, $"{name} was removed from the room.");
            session.Kick(slot);
        }
    }

    /// <summary>
    /// A host command the session understands is run; anything else is said, and
    /// <paramref name="team" /> keeps it to the speaker's side.
    /// </summary>
    public void Say(string text, bool team = false)
    {
        ServerSession? session = _session;
        // A text the session takes as a host command is not said to the players.
        if (session != null && !session.TryHostCommand(text))
        {
            session.Say(text, team);
        }
    }

    /// <summary>
    /// A notice to everyone: <see cref="ISessionTalk.Announce" />. Only a running session
    /// can carry it.
    /// </summary>
    public void Announce(string text)
    {
        _session?.Announce(text);
    }

    /// <summary>A place on the map marked for everyone.</summary>
    public void Mark(Int3 position)
    {
        _session?.Mark(position);
    }

    /// <summary>Lines said since the last drain.</summary>
    public IReadOnlyList<ChatLine> TakeChat()
    {
        return _session?.TakeChat() ?? Array.Empty<ChatLine>();
    }

    /// <summary>
    /// The marks placed since the last drain, for the host's HUD.
    /// </summary>
    public IReadOnlyList<WorldMark> TakeMarks()
    {
        return _session?.TakeMarks() ?? Array.Empty<WorldMark>();
    }

    /// <summary>Sends a voice packet from the host.</summary>
    public void Speak(ReadOnlySpan<byte> packet)
    {
        _session?.Speak(packet);
    }

    /// <summary>Speech heard since the host last looked: every player's copy, named.</summary>
    public IReadOnlyList<VoicePacket> TakeVoices()
    {
        return _session?.TakeVoices() ?? Array.Empty<VoicePacket>();
    }

    /// <summary>
    /// Where an entity stood in the newest snapshot on the host's machine.
    /// </summary>
    public Int3? WhereIs(int entity)
    {
        Snapshot? shot = _session?.LastSnapshot;
        return shot is { } && shot.TryGet(entity, out ReplicatedHuman body) ? body.Position : null;
    }

    /// <summary>
    /// Logs joins and leaves since the last call, and tells the room the player count
    /// when it changed.
    /// </summary>
    void ReportJoinsAndDepartures()
    {
        // A snapshot of the connected slots; comparing it with the previous one finds joins and
        // leaves, which are then logged once each.
        HashSet<int> current = new();
        foreach (int slot in _session.Clients)
        {
            current.Add(slot);
        }

        foreach (int joined in current.Except(_known))
        {
            _logger.Information(LogCategory, $"{_session.NameOf(joined)} joined from {_net.GetConnection(joined)?.RemoteAddress} (slot {joined}).");
        }

        foreach (int left in _known.Except(current))
        {
            _logger.Information(LogCategory, $"The player in slot {left} left.");
        }

        // The room hears of a change only when the set of slots differs, not on every tick.
        if (!_known.SetEquals(current))
        {
            _room?.ReportState(current.Count + (_options.IncludesHost ? 1 : 0), null);
        }

        // _known is refilled in place so Info and Diagnose see the same count as the room.
        _known.Clear();
        _known.UnionWith(current);
    }

    NetAdmission Admit(NetConnectRequest request)
    {
        // Only Poll reaches the socket before the level is up; a player let in then would wait on
        // a session that does not exist yet.
        if (_session == null)
        {
            return NetAdmission.Reject("the server has no level up yet");
        }

        JoinRequest? join = JoinRequest.Decode(request.Payload);
        if (join == null)
        {
            return NetAdmission.Reject("this client speaks another version of the protocol");
        }

        // Content is compared only when both sides declare some; an empty value on either side
        // lets the player in.
        if (_options.Content.Length > 0 && join.Content.Length > 0
            && !string.Equals(join.Content, _options.Content, StringComparison.Ordinal))
        {
            return NetAdmission.Reject("your game plays with different mods from the host's");
        }

        // An empty host password admits everyone; otherwise the join must match it exactly, case
        // included.
        if (_options.Password.Length > 0
            && !string.Equals(join.Password, _options.Password, StringComparison.Ordinal))
        {
            return NetAdmission.Reject("wrong password");
        }

        // Checked last, so a client failing an earlier rule is told that reason rather than this
        // one.
        return string.IsNullOrWhiteSpace(join.PlayerName)
            ? NetAdmission.Reject("a player needs a name")
            : NetAdmission.Accept(null);
    }

    /// <summary>True when this host records its own match as a demo.</summary>
    public bool Records => _loop != null;

    /// <summary>
    /// The host records through a loopback client that receives the same snapshots as the
    /// players. <c>sv_recorddemo 0</c> turns it off.
    /// </summary>
    INetTransport WithRecorder(INetTransport transport)
    {
        if (!NetCVars.HostRecord.Value)
        {
            return transport;
        }

        // Two ends of one loopback network: the server listens on RecorderPort through the
        // combined transport, and the recording client talks from RecorderClientPort to it.
        _loop = new LoopbackNetwork();
        LoopbackTransport serverLine = _loop.Open(RecorderPort);
        _recorderLine = _loop.Open(RecorderClientPort);
        return new MultiTransport(new INetTransport[] { transport, serverLine });
    }

    /// <summary>Connects the recording client once the level is up.</summary>
    void StartRecorder()
    {
        if (_recorderLine == null || _recorder != null || _world == null)
        {
            return;
        }

        IPlayerIdentity? identity = EcdsaPlayerIdentity.IsSupported ? EcdsaPlayerIdentity.CreateEphemeral() : null;
        ulong protocolId = MultiplayerProtocol.IdFor(_titleId);
        _recorder = new ClientSession(new NetClient(_recorderLine, protocolId, 21), _world.ChannelCount, identity, protocolId)
        {
            Recording = new DemoRecording(),
        };
        _noCommand = new float[_world.ChannelCount];
        _recorder.Connect(NetAddress.Loopback(RecorderPort), new JoinRequest("demo", "recorder", _options.Password, _options.Content, "", 0, 0, true, false), _clock.Elapsed.TotalSeconds);
    }

    /// <summary>Lets the recording client receive, acknowledge and send an empty command.</summary>
    void PumpRecorder()
    {
        ClientSession? recorder = _recorder;
        if (recorder == null)
        {
            return;
        }

        double now = _clock.Elapsed.TotalSeconds;
        recorder.Receive(now);
        // A recorder that fell behind declares itself arrived, so the server keeps sending it
        // snapshots instead of waiting on it.
        if (recorder.Behind)
        {
            recorder.Arrived();
        }

        recorder.ReportReady();
        // The recorder has no body to steer; it sends a zeroed command, sized to the world's
        // channels, each pump to keep its connection alive.
        recorder.SendCommand(_noCommand, now);
        recorder.Flush(now);
    }

    /// <summary>Saves the recorded demo to a file; returns why it could not, or null.</summary>
    public string? SaveDemo(string path)
    {
        ArgumentNullException.ThrowIfNull(path);
        // Needs a recorder with at least one message; the message then tells apart a host that
        // records but has nothing yet from one that does not record.
        if (_recorder is not { Recording: { Messages: { Count: > 0 } } recording } recorder)
        {
            return Records ? "nothing has been recorded yet" : "this session does not record (sv_recorddemo 0)";
        }

        string recordedBy = _options.IncludesHost ? _options.HostName : _options.Name;
        // The header carries the same protocol version the server uses, so a demo matches the
        // snapshots it holds.
        _logger.Information(LogCategory, DemoFile.Save(path, new DemoHeader(21, _titleId, recorder.Map ?? _options.Map, _mode, recordedBy), recording));
        return null;
    }
}
