using System;
using System.Collections.Generic;
using System.Linq;
using FentaTec.Core.Diagnostics;
using FentaTec.Core.Numerics;
using FentaTec.Game.Multiplayer;
using FentaTec.Net;
using FentaTec.Net.Rooms;
using FentaTec.Net.Identity;
using Modes = FentaTec.Game.Multiplayer.Modes;

namespace FentaTec.Host.Multiplayer;

/// <summary>
/// A game played over the network: the host real-time loop minus its simulation,
/// which the server runs instead. What is drawn, animated and predicted here comes
/// from the states the server sends back ( <c>ARCHITECTURE.md</c> §0.7, §6 <c>FentaTec.Game.Multiplayer</c>).
/// </summary>
public sealed partial class SessionClient : IHostTickObserver, ISessionScoreboard, ISessionFollower, ISessionTalk, ISessionLook, ISessionHold, ISessionMode, IDemoSource, IDisposable
{
    /// <summary>The log category this connection writes under.</summary>
    private const string LogCategory = "Session";

    /// <summary>What the connection reads and writes. It is replaced by a fresh one
    /// when the game joins again after the line went quiet.</summary>
    private INetTransport _transport;

    private readonly NetAddress _server;
    private readonly JoinRequest _request;
    private readonly string _titleId;
    private readonly IFentaTecLogger _logger;
    private readonly IPlayerIdentity? _identity;
    private readonly System.Diagnostics.Stopwatch _clock = System.Diagnostics.Stopwatch.StartNew();

    private IReplicatedClientWorld? _world;
    private NetClient? _netClient;
    private ClientSession? _session;
    private string? _levelMode;

    private object? _level;
    private string? _ended;
    private double? _lostAt;
    private double _retryAt;
    private readonly Func<INetTransport>? _reopen;

    /// <summary>How long the level is held while waiting for the server.</summary>
    private const double LongestWaitSeconds = 45;

    /// <summary>When the game started waiting for the server's word that it holds this
    /// level — to play it, or to be dropped from it.</summary>
    private double? _heldSince;

    public SessionClient(INetTransport transport, NetAddress server, JoinRequest request, string titleId, IFentaTecLogger logger, IPlayerIdentity? identity = null, Func<INetTransport>? reopen = null)
    {
        _identity = identity;
        _reopen = reopen;
        _transport = transport ?? throw new ArgumentNullException(nameof(transport));
        _server = server;
        _request = request ?? throw new ArgumentNullException(nameof(request));
        _titleId = titleId ?? throw new ArgumentNullException(nameof(titleId));
        _logger = logger ?? throw new ArgumentNullException(nameof(logger));
    }

    /// <summary>The room the player typed, when that is what this connection is.</summary>
    public string? RoomCode => Room?.Code;

    /// <summary>The address the connection was opened to.</summary>
    public NetAddress Server => _server;

    /// <summary>The room or the server being played, as the log names it.</summary>
    private string Where => RoomCode is { } code ? "room " + code : _server.ToString();

    /// <summary>The level the server has told this connection to play. Empty until
    /// that has come.</summary>
    public string Place => _session?.Map is { Length: > 0 } map ? HostedSession.MapName(map) : string.Empty;

    /// <summary>The player's own health, from 0 to 1, where the mode revives and the
    /// player is alive; <c>null</c> otherwise.</summary>
    public float? OwnRevive
    {
        get
        {
            // Health is shown only while flag bit 0 is clear, the same bit that Follow uses to
            // skip bodies. The 0..1 value is the byte divided by 255, so a raw 128 reads as about
            // 0.5.
            if (Modes.PlayerSides.Revivable(Mode)
                && _session?.EntityId is { } id
                && _session.Latest is { } state
                && state.TryGet(id, out var local)
                && ((int)local.Flags & 1) == 0)
            {
                // 255 maps to exactly 1; a value above full is not possible because the source is
                // divided as a byte-sized count.
                return local.Health / 255f;
            }
            return null;
        }
    }

    /// <summary>The room this connection is carried by, or <c>null</c> for a direct
    /// address.</summary>
    public RoomTransport? Room => _transport as RoomTransport;

    /// <summary>Whether the traffic goes through a relay.</summary>
    public bool Relayed => Room?.Relayed == true;

    /// <summary>A bad line, so the pause screen can say that is where it is coming from.</summary>
    public bool PoorConnection
    {
        get
        {
            var statistics = _netClient?.Connection?.Statistics;
            return statistics is not null
                && (statistics.RoundTripTime > 0.25 || statistics.PacketLoss > 0.05);
        }
    }

    /// <summary>The connected session, or <c>null</c> while the connection is still coming up.</summary>
    public ClientSession? Session => _session;

    public IReplicatedClientWorld? World => _world;

    /// <summary>What the server has last said about the other players, or
    /// <c>null</c> while it has said nothing.</summary>
    public Scoreboard? CurrentScoreboard => _session?.Scoreboard;

    /// <summary>How many times the player has handed over, as the session counts it.</summary>
    public int OwnHandedOver => _session?.OwnHandedOver ?? 0;

    /// <summary>The body the player is playing, or none while the server has not
    /// yet answered.</summary>
    public int? LocalEntity => _session?.EntityId;

    /// <summary>The server and map to show while this is in use.</summary>
    public string? Title
    {
        get
        {
            var map = _session?.Map;
            return map is { Length: > 0 } ? Where + "  ·  " + HostedSession.MapName(map) : Where;
        }
    }

    public void BeforeTitleTick(object title)
    {
    }

    public void AfterTitleTick(object title)
    {
        var now = _clock.Elapsed.TotalSeconds;
        if (!Attach(title, now))
        {
            return;
        }

        // The consequence phase: instantiate from the newest snapshot, animate,
        // interpolate, drop the input history up to the snapshot's timestamp.
        // Nothing deterministic runs here.
        ClientReplication.Tick(_session!, _world!, now);

        if (!_welcomed && _session!.EntityId is { } entity)
        {
            _welcomed = true;

            // The level drawn before the modes were known may be the wrong one; the
            // server has now said which it plays, so the right one is brought up (§10).
            if (_levelMode is { } before && Modes.ArenaLevel.IsVersus(before) != Modes.ArenaLevel.IsVersus(Mode))
            {
                _logger.Information(LogCategory, $"The level was brought up for {before}; {Where} plays {Mode}, so it is loaded again.");
                _session!.ReloadMap();
            }

            // Reaching the welcome again after a rejoin ends the rejoining state that IsRejoining
            // reports.
            _lostAt = null;
            _logger.Information(LogCategory,
                $"Joined {Where}: map {_session!.Map}, {_session.TickRate} ticks a second, " +
                $"playing as entity {entity}.");
        }

        // The end reason is compared with _ended, so the same verdict is handled and logged once,
        // whether it arrives here first or in Pump.
        if (_session!.EndReason is { } reason && reason != _ended)
        {
            if (Rejoin(reason, now))
            {
                return;
            }

            _ended = reason;
            _logger.Warning(LogCategory, $"The session with {Where} ended: {reason}.");
        }

        _ticksSinceDiagnosed++;
        Diagnose(now);
    }

    /// <summary>Say, every two seconds, what this connection is doing.</summary>
    private void Diagnose(double now)
    {
        var elapsed = now - _diagnosedAt;
        if (_session is null || elapsed < 2)
        {
            return;
        }

        var connection = _netClient?.Connection;
        var statistics = connection?.Statistics;
        // long.MinValue marks "none yet" for both command ticks, and in that case the readout
        // prints "-" instead of a difference.
        var sent = _session.SentCommands.Count > 0 ? _session.SentCommands[^1].Tick : long.MinValue;
        var lead = _session.Clock is { HasSample: true } clock && _session.Latest is { } snapshot
            ? (clock.ServerTick(now) - snapshot.Tick).ToString("F1", System.Globalization.CultureInfo.InvariantCulture)
            : "-";
        var ran = sent == long.MinValue || _session.LastRunCommandTick == long.MinValue
            ? "-"
            : (sent - _session.LastRunCommandTick).ToString(System.Globalization.CultureInfo.InvariantCulture);

        _logger.Information("NetDiag", string.Create(System.Globalization.CultureInfo.InvariantCulture, 
            $"client ({_request.PlayerName}): {_ticksSinceDiagnosed / elapsed:F1} ticks/s {_pumpsSinceDiagnosed / elapsed:F1} pumps/s | " +
            $"rtt {statistics?.RoundTripTime * 1000:F0} ms jitter {statistics?.RoundTripJitter * 1000:F0} ms loss {statistics?.PacketLoss * 100:F1}% " +
            $"resends {statistics?.ReliableResends} unacked {connection?.PendingReliableCount} backlog {connection?.Backlog} B | " +
            $"out {statistics?.BytesSentPerSecond / 1024:F1} KiB/s in {statistics?.BytesReceivedPerSecond / 1024:F1} KiB/s | " +
            $"snapshots {(_session.SnapshotsAssembled - _snapshotsAt) / elapsed:F1}/s parts {(_session.SnapshotPartsReceived - _partsAt) / elapsed:F1}/s " +
            $"{(_session.SnapshotBytesReceived - _snapshotBytesAt) / elapsed / 1024:F1} KiB/s unreadable {_session.DroppedSnapshots - _droppedSnapshotsAt} | " +
            $"newest snapshot {lead} ticks old, commands ahead {ran}, server queue {_session.CommandLead}, packets held {(_session.CommandPacketsHeld - _heldAt) / elapsed:F1}/s | " +
            $"corrections {_session.Reconciler.Corrections - _correctionsAt} last error {_session.Reconciler.LastError:F0} | " +
            $"{(connection is null ? "-" : NetDiagnostics.Route(_transport, connection.RemoteAddress))}"));

        // Every counter is rebased together, so each rate in the next line covers the same span of
        // about two seconds or more.
        _diagnosedAt = now;
        _ticksSinceDiagnosed = 0;
        _pumpsSinceDiagnosed = 0;
        _partsAt = _session.SnapshotPartsReceived;
        _snapshotsAt = _session.SnapshotsAssembled;
        _snapshotBytesAt = _session.SnapshotBytesReceived;
        _correctionsAt = _session.Reconciler.Corrections;
        _droppedSnapshotsAt = _session.DroppedSnapshots;
        _heldAt = _session.CommandPacketsHeld;
    }

    /// <summary>Opens the session once the title has a level and the server's files
    /// are in, and follows the title to new levels after that. <c>false</c> while
    /// there is no session to tick.</summary>
    private bool Attach(object title, double now)
    {
        if (_session is null && !FilesReady)
        {
            // The file-fetch stage is kept out of the tick clock: a session opened while files
            // were still coming would sit silent and time out.
            return false;   // the tick clock would run over an empty file-getting stage and fake a timeout
        }

        // A room not yet open is polled; one that timed out ends the join unless it can be
        // joined again.
        if (_session is null
            && _transport is RoomTransport room
            && room.Status != RoomStatus.Open)
        {
            room.Poll();
            // A room timing out is checked for rejoin before it ends the join. _ended is set only
            // once, so the warning is logged once.
            if (room.Status == RoomStatus.Closed && _ended is null && !Rejoin("timed out", now))
            {
                _ended = room.Error ?? "the room closed";
                _logger.Warning(LogCategory, $"Could not join {room}: {_ended}.");
            }
            return false;
        }

        // During the backoff after a rejoin nothing is opened, and the caller sees no session to
        // tick.
        if (_session is null && now < _retryAt)
        {
            return false;
        }

        if (_session is null)
        {
            if (title is not IReplicatedTitle replicated || replicated.Level is null)
            {
                return false;
            }

            _world = replicated.CreateClientWorld();

            // From here is the level the server loaded for this game — what started
            // loading before is the title's own (§0.6 §6 Protocol).
            _world.MarkLevelStart();
            _level = replicated.Level;
            _levelMode = Mode;

            // The join connection and the file-fetch connection both use channel count 21 and the
            // same protocol id over the same transport. The demo header also records 21.
            _netClient = new NetClient(_transport, MultiplayerProtocol.IdFor(_titleId), 21);
            _session = new ClientSession(_netClient, _world.LocalFrame.Length, _identity, MultiplayerProtocol.IdFor(_titleId))
            {
                // What happens is kept to be played again; a demo being played is not
                // recorded again.
                Recording = _transport is DemoPlayback ? null : new DemoRecording(),
            };
            _session.Connect(_server, _request, now);

            _logger.Information(LogCategory, $"Joining {Where} as {_request.PlayerName}.");
        }
        else if (title is not null)
        {
            FollowLevel(title);
        }

        return true;
    }

    /// <inheritdoc />
    public (int Entity, string Name, Vector3d Position, float Yaw, float Pitch)? Follow(int pick, string? first)
    {
        if (_session is { Scoreboard: { } board, DrawnTick: { } now, Latest: { } snapshot })
        {
            // Players only: the counters have no body to be with.
            var lines = board.Lines.Where(l =>
            {
                ReplicatedHuman state = default;
                // Negative entities are scoreboard rows with no body, and are left out. The
                // player's own body and bodies with flag bit 0 set are also left out.
                return l.Entity >= 0
                       && l.Entity != _session.EntityId
                       && snapshot.TryGet(l.Entity, out state)
                       && ((int)state.Flags & 1) == 0;
            }).ToList();
            if (lines.Count == 0)
            {
                return null;
            }

            // The one under the list's cursor, or the one watched before, or the first;
            // then offset as far around the list as the player has pressed — §0.8 §9.
            var index = first is null ? 0 : Math.Max(0, lines.FindIndex(l => l.Name == first));
            // The pick wraps around the list: with 3 players, starting at index 2 with pick 2
            // lands on index 1. A negative pick counts as 0.
            var target = lines[(index + Math.Max(0, pick)) % lines.Count];
            // The position is taken from the interpolated remote sample at the drawn tick, not
            // from the newest snapshot, so the followed view matches what is drawn.
            if (!_session.Remote.Sample(now, target.Entity, out ReplicatedHuman state))
            {
                return null;
            }

            var position = state.Position.ToVector();
            return (target.Entity, target.Name,
                    position,
                    Quantize.AngleFromBits(state.Yaw),
                    Quantize.AngleFromBits(state.Pitch));
        }
        return null;
    }

    /// <summary>The demo this connection plays, or <c>null</c> where it plays a live game.</summary>
    public DemoPlayback? Playback => _transport as DemoPlayback;

    /// <summary>
    /// Writes what this connection has heard to a file (<c>SPEC §22.5</c> Demo Format).
    /// The file is a log of what arrived, in the order and with the parts it arrived
    /// in, so it plays as the game did. Returns <c>null</c> when saved, otherwise why not.
    /// </summary>
    public string? SaveDemo(string path)
    {
        ArgumentNullException.ThrowIfNull(path);

        // Nothing to save before anything was recorded, nor from a demo being played.
        if (_session is not { Recording: { Messages: { Count: > 0 } messages } recording })
        {
            return _transport is DemoPlayback
                ? "a demo being played is not recorded again"
                : "nothing has been recorded yet";
        }

        _logger.Information(LogCategory, DemoFile.Save(path,
            new DemoHeader(21, _titleId, _session.Map ?? string.Empty, Mode, _request.PlayerName),
            recording));
        return null;
    }

    /// <summary>Where the server sends the player next, cleared as it is read.</summary>
    public string? TakeTravel()
    {
        // The files were fetched again on coming back from the menus: the level is
        // named again, and the title reads it again and joins with the files written.
        if (_reloadAfterSync is { } again)
        {
            _reloadAfterSync = null;
            return again;
        }

        // Travel is held back while files for a named map are still being fetched, so the title
        // does not load a level whose files are half written.
        return FilesBusy ? null : _session?.TakeTravel();
    }

    /// <summary>The skin the player is using, as the server will tell the other
    /// players, so their own copy matches.</summary>
    public string? OwnSkin => _request.Skin;

    private bool _welcomed;
    private string? _reloadAfterSync;

    /// <summary>Whether the draw loop may keep playing where it was drawn last: the
    /// server knows this player is on the level it loaded last, waiting to be set
    /// down somewhere, or told to come. Without that, someone who opens the settings
    /// to change their skin stands still until the packet that lets them go has come
    /// back — and a stretched connection can mean the wait is seconds.</summary>
    public bool HoldsLevel => _ended is null && Waiting
        && (_heldSince is not { } since || _clock.Elapsed.TotalSeconds - since < LongestWaitSeconds);

    /// <summary>Whether the server is mid-transition for this player: neither on its
    /// level yet nor placed on a new one.</summary>
    private bool Waiting => _session is not { EntityId: { }, EndReason: null, LevelTaken: true } session || session.WaitingForServer;
    private bool _levelSeen;
    private int _pumpsSinceDiagnosed;
    private double _diagnosedAt;
    private int _ticksSinceDiagnosed;
    private long _snapshotsAt;
    private long _partsAt;
    private long _snapshotBytesAt;
    private long _correctionsAt;
    private long _droppedSnapshotsAt;
    private long _heldAt;

    /// <summary>Receives and replicates one network frame without advancing the host
    /// tick clock. Called after the game window has polled input and rendered, so
    /// received state cannot appear between input polling and the frame it applies
    /// to — and the network work is timed against the draw loop's backlog warning
    /// (<c>SPEC §22.9</c>).</summary>
    public void Pump(object title)
    {
        var now = _clock.Elapsed.TotalSeconds;

        // Noticed before the connection exists: the title holding this level is what
        // decides that a game has come, so the limit on holding it starts then — not
        // whenever the sockets finish opening.
        if (title is IReplicatedTitle { Level: not null })
        {
            // ??= keeps the first moment a level was seen, so later pumps do not restart the
            // 45-second limit.
            _heldSince ??= now;
            _levelSeen = true;
        }

        if (!Attach(title, now) || _session is null)
        {
            return;
        }

        _session.Receive(now);
        SyncWhilePlaying(_session);        // files that changed during play are fetched too
        _pumpsSinceDiagnosed++;

        // The level bytes are taken only when the session is not behind. Otherwise they stay
        // queued for a later pump.
        if (!_session.Behind && _session.TakeLevel() is { } bytes)
        {
            _world!.ApplyLevel(bytes);
        }

        // The wait ends when this connection's own state for the level has come, and
        // not a moment sooner: the first snapshot may wait for the other players'
        // first state, and the view must not be put down where the level was loaded.
        if (!Waiting)
        {
            _heldSince = null;
        }

        if (_session.EndReason is { } reason && reason != _ended)
        {
            if (Rejoin(reason, now))
            {
                return;
            }

            _ended = reason;
            _logger.Warning(LogCategory, $"The session with {Where} ended: {reason}.");
            // After a final end nothing more is flushed on the closed session.
            return;
        }

        // Input sent between the host's own frames: what the host sends per game
        // frame usually travels with the next frame's traffic, which a title that
        // just loaded a level is not producing yet.
        _session?.Flush(now);
    }

    /// <summary>Moves the client to a level the server has told it to come to.</summary>
    private void FollowLevel(object title)
    {
        if (_session is null
            || title is not IReplicatedTitle replicated
            || replicated.Level is not { } level
            || ReferenceEquals(level, _level))
        {
            return;
        }

        _world = replicated.CreateClientWorld();

        // The new level's own loading is what counts against the budget.
        _world.MarkLevelStart();
        _level = level;
        _levelMode = Mode;
        _session.Arrived();
        // The hold restarts from arrival at the new level, so each level gets its own 45-second
        // limit.
        _heldSince = _clock.Elapsed.TotalSeconds;
        _logger.Information(LogCategory, $"Following {Where} to {_session.Map}.");
        // Readiness is sent only when the server is still waiting for it.
        if (_session.WaitingForServer)
        {
            _session.ReportReady();
        }
    }

    /// <summary>The session's verdict; see <see cref="ClientSession.EndReason"/>.</summary>
    public string? Ended => _ended;

    /// <summary>The game being played: the server's word where it has been given,
    /// otherwise what the game list named when the player joined (a match that has
    /// not started is not on the server yet). Empty where neither is known.</summary>
    public string Mode
    {
        // The match state's mode comes first, then the mode the server stated, then the listed
        // mode. Empty strings are skipped at each step.
        get => _session?.MatchState?.Mode is { Length: > 0 } live
            ? live
            : _session?.ServerMode is { Length: > 0 } told
                ? told
                : _listedMode;
        init => _listedMode = value ?? string.Empty;
    }
    private readonly string _listedMode = string.Empty;

    /// <summary>The kill feed, with the notes that have outlived their time dropped.</summary>
    public IReadOnlyList<Modes.KillNote> KillFeed =>
        _session?.Feed.Shown(_clock.Elapsed.TotalSeconds) ?? Array.Empty<Modes.KillNote>();

    /// <summary>The match's banner, timed from the server's last word on the match;
    /// <c>null</c> where the server has said nothing yet.</summary>
    public Modes.MatchBanner? Banner
    {
        get
        {
            var state = _session?.MatchState;
            return state is null ? null : state.Banner(_clock.Elapsed.TotalSeconds - _session!.MatchStateAt);
        }
    }

    /// <summary>Makes what the server sent available: takes in the packets waiting
    /// since the last frame and sends the connection's own traffic. Called by the
    /// title's own host loop on each iteration (<c>ARCHITECTURE.md</c> §4).</summary>
    public void Poll()
    {
        // The readiness state is taken before the sync step runs, so a sync that finishes during
        // this call can be seen as the move from fetching to ready.
        var haveMachine = FilesReady;
        SyncBeforeJoin(_clock.Elapsed.TotalSeconds);

        // Connected again after being away: fetch whatever has changed in the shared
        // files while this machine has been in the menus.
        if (!haveMachine && _synced && _levelSeen
            && Files is { } synced && synced.TakeChanges().Item1
            && synced.Map is { } map)
        {
            _reloadAfterSync = map;        // back to the title, which loads it again
        }

        _session?.Poll(_clock.Elapsed.TotalSeconds);

        // Answers to those commands, in the console where the list has always gone.
        foreach (var answer in _session?.TakeRconAnswers() ?? Array.Empty<string>())
        {
            _logger.Information("Rcon", answer);
        }
    }

    /// <summary>Asks the server to run a command, if it is offering games.</summary>
    public bool SendRcon(string password, string command)
    {
        if (_session is null)
        {
            return false;
        }
        _session.SendRcon(password, command);
        return true;
    }

    /// <summary>Where the player in a slot is shown to be — the server's latest
    /// word, in the same units as the level, so a map can put their name over them.</summary>
    public FentaTec.Core.Numerics.Vector3d? PositionOfSlot(int slot)
    {
        // The newest state the server has sent for the slot's body.
        if (_session is { } session
            && session.Latest is { } latest
            && session.Scoreboard?.Lines.Where(l => l.Slot == slot).Select(l => (int?)l.Entity).FirstOrDefault() is { } entity
            && latest.TryGet(entity, out ReplicatedHuman state))
        {
            return new FentaTec.Core.Numerics.Vector3d(state.Position.X, state.Position.Y, state.Position.Z);
        }
        return null;
    }

    /// <summary>Whom the player watches, picked by how far around the list they have
    /// pressed, with their own killer and their own position to go by. Whether
    /// anyone at all may be watched is the rule's, in <see cref="Modes.GameModes"/>
    /// (<c>SPEC.md</c> §23.5). <c>null</c> while there is nothing to say.</summary>
    public Modes.SpectateTarget? Spectate(int pick)
    {
        // Spectating applies only to versus levels, and only once the player has a body and a
        // snapshot has arrived.
        if (_session is not { EntityId: { } own, Latest: { } latest } || !Modes.ArenaLevel.IsVersus(Mode))
        {
            return null;
        }

        var point = new Func<int, FentaTec.Core.Numerics.Vector3d?>(entity =>
            latest.TryGet(entity, out ReplicatedHuman state)
                ? new FentaTec.Core.Numerics.Vector3d(state.Position.X, state.Position.Y, state.Position.Z)
                : null);

        // The player's killer, with the time since the kill.
        ( int Entity, double Until)? own_killer = _combat.KilledBy is (var who, var since)
            ? (who, _clock.Elapsed.TotalSeconds - since) : null;
        return Modes.Spectating.Pick(
            _session.Scoreboard, own, Modes.GameModes.HasTeams(Mode), point, pick,
            own_killer, latest.TryGet(own, out ReplicatedHuman mine)
                ? new FentaTec.Core.Numerics.Vector3d(mine.Position.X, mine.Position.Y, mine.Position.Z)
                : null);
    }

    private double _graphAt;
    private double _graphSnapshots;
    private double _graphCorrections;
    private long _graphSnapshotsAt;
    private long _graphCorrectionsAt;

    /// <summary>What the connection's traffic counters say, as lines to show: the
    /// numbers that decide whether an opponent is actually where they are being
    /// drawn — latency and its snapshots, the interpolation period, and how much
    /// the prediction has had to be put right (<c>SPEC</c> §23.9).</summary>
    public IReadOnlyList<string> NetGraph
    {
        get
        {
            var now = _clock.Elapsed.TotalSeconds;
            if (_session is null || _netClient?.Connection is not { } connection)
            {
                return Array.Empty<string>();
            }

            // A rate over the second since it was last taken, so the prediction's
            // trouble shows while it is happening rather than averaged over a match.
            if (now - _graphAt is var span && span >= 1)
            {
                _graphSnapshots = (_session.SnapshotsAssembled - _graphSnapshotsAt) / span;
                _graphCorrections = (_session.Reconciler.Corrections - _graphCorrectionsAt) / span;
                _graphAt = now;
                _graphSnapshotsAt = _session.SnapshotsAssembled;
                _graphCorrectionsAt = _session.Reconciler.Corrections;
            }

            var straight = connection.Statistics;
            return new[]
            {
                FormattableString.Invariant($"PING {straight.RoundTripTime * 1000:0} ms   JITTER {straight.RoundTripJitter * 1000:0} ms   LOSS {straight.PacketLoss * 100:0.0}%"),
                FormattableString.Invariant($"IN {straight.BytesReceivedPerSecond / 1024:0.0} KiB/s   OUT {straight.BytesSentPerSecond / 1024:0.0} KiB/s   CHOKE {straight.Choked}"),
                FormattableString.Invariant($"SNAPSHOTS {_graphSnapshots:0}/s   INTERP {(_session.Clock?.AppliedInterpolationDelay ?? 0) * 1000:0} ms"),
                FormattableString.Invariant($"CORRECTIONS {_graphCorrections:0.0}/s   LAST {_session.Reconciler.LastError:0}   {(Relayed ? "RELAYED" : "DIRECT")}"),
            };
        }
    }

    /// <summary>The combat events, matched up with where they happened —
    /// what this screen owns; the bodies are the game's, drawn when asked.</summary>
    private readonly Modes.CombatFeedback _combat = new();

    /// <summary>What the screen should be shown of the server's combat events now —
    /// the numbers and the notices. The bodies are drawn by the game instead, where
    /// the one being drawn is drawn, so there is no bookkeeping behind this.</summary>
    public Modes.CombatHud? Combat(FentaTec.Core.Numerics.Vector3d eye, FentaTec.Core.Numerics.Matrix3f view)
    {
        var now = _clock.Elapsed.TotalSeconds;
        if (_session is not { } session)
        {
            return null;
        }
        // Events for a player who has no body yet are taken with entity -1.
        _combat.Take(session.TakeCombat(), session.EntityId ?? -1, now);
        return _combat.Shown(now, eye, view, session.MatchState);
    }

    /// <summary>The player's own fire, reported back from the server —
    /// how a hit that connected is shown, rather than the ray's own guess.</summary>
    public void CreditHits(FentaTec.Game.Player.ShotTally own)
    {
        _combat.Credit = own;
        if (_session is { } session)
        {
            _combat.Take(session.TakeCombat(), session.EntityId ?? -1, _clock.Elapsed.TotalSeconds);
        }
    }

    /// <summary>The match HUD, from the server's last word; <c>null</c> while there has been none (SPEC.md §23).</summary>
    public Modes.MatchHud? MatchHud(FentaTec.Core.Numerics.Vector3d? ownPosition)
    {
        // The map vote is the session's own, shown only while the match is voting.
        var hud = _session?.MatchState is { } state
            ? Modes.MatchHud.Of(state, _clock.Elapsed.TotalSeconds - _session.MatchStateAt, CurrentScoreboard,
                LocalEntity, ownPosition, Layout, _session.UseHeldSince is { } since
                    ? new Modes.LocalUse(true, _clock.Elapsed.TotalSeconds - since) : default,
                _session.BombInHand ?? true)
            : null;
        return hud is null ? null : hud with
        {
            MapVote = hud.Phase == Modes.MatchPhase.Final ? _session!.MapVote : null,
        };
    }

    /// <summary>The report the mode has made, where it has made one.</summary>
    public Modes.ModeReport? ModeReport => _session?.MatchState?.Report;

    /// <summary>Where the HUD is drawn; set by the views.</summary>
    public Modes.MpLayout Layout { get; set; }

    /// <summary>Whether the connection has been lost and is trying again.</summary>
    public bool IsRejoining => _lostAt is not null && _ended is null;

    /// <summary>
    /// Opens the connection again once the line has gone quiet and given up — but
    /// only for a game that was joined or is already being joined again, and only
    /// within sixty seconds of the line going. Anything else is closed as it was.
    /// </summary>
    private bool Rejoin(string reason, double now)
    {
        // Only a silent line is asked again.
        if (_reopen is null || reason != "timed out" || !_welcomed && _lostAt is null)
        {
            return false;
        }

        // The first loss starts the sixty-second window; later losses during the same rejoin keep
        // that start, so repeated timeouts cannot stretch the window.
        _lostAt ??= now;
        // Past sixty seconds the caller records the reason as the final end.
        if (now - _lostAt.Value > RejoinSeconds)
        {
            return false;
        }

        var away = now - _lostAt.Value;
        _logger.Warning(LogCategory, $"Lost {Where}; joining again ({away:F0} s since the line went quiet).");

        // The old connection is let go; a new one is opened from the same request,
        // after a delay, so an ordinary loss of packets against a stream that has
        // merely been quiet is not answered by another join at once.
        if (_netClient is not null)
        {
            // The net client is disposed when it exists, and otherwise the bare transport is
            // disposed. One of the two is always released, and only one.
            _netClient.Dispose();
        }
        else
        {
            _transport.Dispose();
        }
        _netClient = null;
        // Clearing the session makes Attach build a fresh world and session on the new transport
        // once _retryAt has passed. Clearing _welcomed lets the welcome step run again, and that
        // step also clears _lostAt once the player is back.
        _session = null;
        _welcomed = false;
        // Dropping the held level makes the next Attach take whatever level the title holds as
        // new.
        _level = null;
        _transport = _reopen.Invoke();
        // The delay before the next join grows with the time already away and is capped at eight
        // seconds: 0 s away waits 1 s, 12 s away waits 4 s, and 28 s or more waits 8 s.
        _retryAt = now + Math.Min(8, 1 + away / 4);
        return true;

    }

    /// <summary>
    /// How long after the line went quiet the game still tries to join again.
    /// </summary>
    private const double RejoinSeconds = 60;

    /// <summary>Sends what the player says to the rest of the game (<c>SPEC.md</c> §23.57).</summary>
    public void Say(string text, bool team = false) => _session?.Say(text, team);

    /// <summary>Marks a place in the world for the team (<c>SPEC.md</c> §23.57).</summary>
    public void Mark(Int3 position) => _session?.Mark(position);

    /// <summary>What has been said since the last call (<c>SPEC.md</c> §23.57).</summary>
    public IReadOnlyList<ChatLine> TakeChat() => _session?.TakeChat() ?? Array.Empty<ChatLine>();

    /// <summary>The marks made since the last call (<c>SPEC.md</c> §23.57).</summary>
    public IReadOnlyList<WorldMark> TakeMarks() => _session?.TakeMarks() ?? Array.Empty<WorldMark>();

    /// <summary>Hands over a voice packet to be sent to the game
    /// (<c>SPEC.md</c> §23.42, §23.57).</summary>
    public void Speak(ReadOnlySpan<byte> packet)
    {
        _session?.Speak(packet);
    }

    /// <summary>Takes the voice packets heard since the last call
    /// (<c>SPEC.md</c> §23.42, §23.57).</summary>
    public IReadOnlyList<VoicePacket> TakeVoices() => _session?.TakeVoices() ?? Array.Empty<VoicePacket>();

    /// <summary>What the server last reported where an entity is (<c>SPEC.md</c> §23.57).</summary>
    public Int3? WhereIs(int entity)
    {
        return _session?.Latest is { } snapshot && snapshot.TryGet(entity, out ReplicatedHuman human)
            ? human.Position
            : null;
    }

    private bool _disposed;


    /// <summary>Closes the connection and clears anything left in the machine's sync
    /// folder, so someone walking up to the machine does not come to a level they
    /// did not play (<c>MAPS.md</c> §7).</summary>
    public void Dispose()
    {
        // A second Dispose does nothing, so the transport is never released twice.
        if (_disposed)
        {
            return;
        }
        _disposed = true;
        _syncNet?.Disconnect("client closed", 0);
        // The sync folder is cleared on every close, even one that ends normally.
        Files?.Clear();
        if (_netClient is not null)
        {
            _netClient.Dispose();
        }
        else
        {
            _transport.Dispose();
        }
    }
    // ----- Shared files on the server, fetched before joining over a connection of
    // their own on the same transport (MAPS.md §6.1–6.2).

    /// <summary>The folder the server's shared files belong in, or <c>null</c> where
    /// fetching is not wired.</summary>
    public SessionFileSync? Files { get; set; }

    /// <summary>Whether the join may be asked for: nothing to fetch, or fetched.</summary>
    public bool FilesReady => Files is null || _synced || _ended is not null;

    /// <summary>Where the fetching stands, while it is standing in the way.</summary>
    public string? FilesStatus
    {
        get
        {
            if (Files is { } files && !FilesReady && files.Progress is var (got, need) && need > 0)
            {
                // Integer arithmetic: 300 of 1200 bytes gives 25%, and the size is shown in whole
                // KiB rounded down.
                return $"Getting the server's files: {got * 100 / need}% of {need / 1024} KiB";
            }
            return Files is not null && !FilesReady ? "Checking the server's files" : null;
        }
    }

    private bool _synced;
    private NetClient? _syncNet;
    private ClientSession? _syncSession;
    private double _syncSince;

    /// <summary>Fetches the server's shared files this machine lacks before the join
    /// is asked for (<c>MAPS.md</c> §6.2).</summary>
    private void SyncBeforeJoin(double now)
    {
        // Fetching stops for good once it has settled, once the join has ended, or once the game
        // session exists.
        if (Files is not { } files || _synced || _ended is not null || _session is not null)
        {
            return;
        }

        // A room not yet open is waited for; a dead room is as dead for this connection as for
        // the one below it.
        if (_transport is RoomTransport room && room.Status != RoomStatus.Open)
        {
            room.Poll();
            if (room.Status == RoomStatus.Closed)
            {
                _ended = room.Error ?? "the room closed";
                _logger.Warning(LogCategory, $"Could not reach {Where} for its files: {_ended}.");
            }
            return;
        }

        if (_syncSession is null)
        {
            // A connection of its own over the same transport, with this one's identity.
            _syncNet = new NetClient(
                _transport,
                MultiplayerProtocol.IdFor(_titleId), 21);
            // A local frame length of 1 is enough because this session carries files only.
            _syncSession = new ClientSession(_syncNet, 1, _identity, MultiplayerProtocol.IdFor(_titleId));   // carries no state packets: nothing records it
            // Sync = true marks this join as a file fetch, not a play join.
            _syncSession.Connect(_server, _request with { Sync = true }, now);
            _syncSince = now;
            _logger.Information(LogCategory, $"Checking {Where}'s files before joining.");
        }

        _syncSession.Poll(now);
        // Receive follows Poll, so anything the poll brought in is read in this same call.
        _syncSession.Receive(now);

        if (_syncSession.TakeFileList() is { } list)
        {
            files.Accept(list, _syncSession.WantFiles);
        }
        files.Take(_syncSession.TakeFilePieces());

        _syncSession.Flush(now);

        // A failure is checked before Settled, so a fetch that both failed and settled ends the
        // join instead of continuing.
        if (files.Failure is { } failed)
        {
            EndSync(now);
            _ended = $"couldn't get the server's files: {failed}";
            _logger.Warning(LogCategory, $"The join to {Where} stopped: {_ended}.");
            return;
        }

        if (files.Settled)
        {
            // The fetch connection closes as soon as the files settle, and the play join proceeds
            // on the next Attach.
            EndSync(now);
            _synced = true;
            return;
        }

        // The server may end the fetching connection itself; its reason ends the join.
        if (_syncSession.EndReason is { } syncEnded)
        {
            EndSync(now);
            _ended = syncEnded;
            _logger.Warning(LogCategory, $"{Where} would not give its files: {syncEnded}.");
        }
        else if (now - _syncSince > LongestSyncSeconds)
        {
            EndSync(now);
            _ended = "the server's files took too long to come";
            _logger.Warning(LogCategory, $"The join to {Where} stopped: {_ended}.");
        }
    }

    /// <summary>Five minutes is longer than a level should take to arrive, shorter
    /// than a player should have to sit behind a prompt that never says anything.</summary>
    private const double LongestSyncSeconds = 300;

    private void EndSync(double now)
    {
        _syncNet?.Disconnect("files in", now);
        _syncNet = null;
        _syncSession = null;
    }

    /// <summary>
    /// Takes in the server's shared files that change while the game is played,
    /// over the play connection.
    /// </summary>
    private void SyncWhilePlaying(ClientSession session)
    {
        if (Files is not { } files)
        {
            return;
        }

        if (session.TakeFileList() is { } list)
        {
            files.Accept(list, session.WantFiles);
        }
        files.Take(session.TakeFilePieces());

        // A failure during play ends the game once but does not close the session here; its
        // effects show through Ended.
        if (files.Failure is { } failed && _ended is null)
        {
            _ended = $"couldn't get the server's files: {failed}";
            _logger.Warning(LogCategory, $"Left {Where}: {_ended}.");
            return;
        }

        var (changed, mapChanged) = files.TakeChanges();
        if (!changed)
        {
            return;
        }
        if (mapChanged)
        {
            _logger.Warning(LogCategory, "The server's shared files changed during play; they take effect from the next join.");
        }

        // Where the changed files belong to the map being played, it is loaded again;
        // another map's files take effect from the next join.
        if (_level is not null && files.Map == session.Map)
        {
            _logger.Information(LogCategory, $"Map {session.Map} is loaded again from the server's files.");
            session.ReloadMap();
        }
    }

    /// <summary>A fetch for a level that has started but not finished: travel waits
    /// for it.</summary>
    private bool FilesBusy => Files is { } files && !files.Settled && files.Failure is null && files.Map is not null;
}
