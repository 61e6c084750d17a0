using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Security.Cryptography;
using System.Threading.Tasks;
using FentaTec.Game.Multiplayer.Modes;
using FentaTec.Net;
using FentaTec.Net.Identity;

namespace FentaTec.Game.Multiplayer;

/// <summary>
/// The authoritative half of the rules. Players report what they are attempting; the
/// session may refuse it when the server's current match state forbids it.
/// </summary>
public sealed class ServerSession : IModeHost
{
    private readonly NetServer _net;
    private IReplicatedWorld _world;
    private readonly Dictionary<int, ClientState> _clients = new();
    /// <summary>
    /// Bumped on every level change, so what a client sends about the level being
    /// left is told apart from what it sends about the next one.
    /// </summary>
    private byte _epoch;
    /// <summary>
    /// Players whose line dropped, keyed by who they are rather than by slot: the
    /// entity they were parked as and when they went away.
    /// </summary>
    private readonly Dictionary<string, (int, double)> _away = new();
    private readonly Dictionary<int, PendingJoin> _pending = new();
    /// <summary>
    /// Parked players are moved to slots counting down from here, below every real one.
    /// </summary>
    private int _nextParked = -2;
    /// <summary>Barred player ids and addresses, with the name each was barred under.</summary>
    private readonly Dictionary<string, string> _barred = new();
    private readonly IPlayerVerifier? _verifier;
    private readonly ulong _protocolId;
    private readonly List<ChatLine> _heard = new();
    private readonly List<WorldMark> _marked = new();
    private readonly List<VoicePacket> _voices = new();
    private byte _going;
    private long _tick;
    private readonly UserCommandCodec _codec;

    public ServerSession(NetServer net, IReplicatedWorld world, int tickRate, string map,
        MultiplayerRules? rules = null, string? hostName = null, string hostSkin = "",
        IPlayerVerifier? verifier = null, ulong protocolId = 0)
    {
        // A verifier that is passed in comes first, then the default identities if they can
        // verify, then ECDSA where it is supported.
        _verifier = verifier
            ?? PlayerIdentities.Default as IPlayerVerifier
            ?? (EcdsaPlayerIdentity.IsSupported ? EcdsaPlayerVerifier.Instance : null);
        _protocolId = protocolId;
        _net = net ?? throw new ArgumentNullException(nameof(net));
        _world = world ?? throw new ArgumentNullException(nameof(world));
        ArgumentOutOfRangeException.ThrowIfLessThan(tickRate, 1);
        TickRate = tickRate;
        Map = map ?? throw new ArgumentNullException(nameof(map));
        _codec = new UserCommandCodec(world.ChannelCount);
        world.LagCompensation = new LagCompensation(LagCompensationHistory, tickRate);
        Match = new Match(rules ?? new MultiplayerRules());
        Mode = GameModes.For(null, world, tickRate);
        if (hostName is not null)
        {
            Match.Join(HostSlot, hostName, 0).Skin = hostSkin;
            world.SetSkin(HostSlot, hostSkin);
        }
    }

    public Match Match { get; }
    public int TickRate { get; }
    public string Map { get; private set; }
    public string Title { get; set; } = string.Empty;

    /// <summary>Whether the match rules take the money settings on every send.</summary>
    public bool UsesMoneySettings { get; set; }
    private readonly BitWriter _writer = new();
    private const int MaxSnapshotParts = 16;
    public int SnapshotInterval { get; set; } = 1;
    /// <summary>The snapshots lag compensation rewinds through.</summary>
    public SnapshotInterpolator LagCompensationHistory { get; } = new(64);
    /// <summary>The last snapshot captured, for anything spectating this server.</summary>
    public Snapshot? LastSnapshot { get; private set; }

    private readonly List<UserCommand> _commands = new();
    public const int HostSlot = 1000;
    public const int HostEntity = 0;

    /// <summary>The rules of the mode being played.</summary>
    public IGameMode Mode
    {
        get => _mode;
        set { _mode = value ?? throw new ArgumentNullException(nameof(value)); _levelMarked = false; }
    }
    private IGameMode _mode;
    private bool _levelMarked;
    private readonly Dictionary<int, int> _intervals = new();
    public const double ProofTimeout = 15.0;
    private const double QuietLineSeconds = 1.0;
    private const int RewindSlackTicks = 8;
    public const int FilePieceSize = 8192;
    public const double SyncSeconds = 300.0;
    private const int FileFragmentsInFlight = 24;
    private const int MaxAsksPerFile = 3;
    private readonly Dictionary<int, double> _syncing = new();
    private readonly Dictionary<int, FileSend> _sends = new();
    private readonly Dictionary<string, SessionFileList> _lists = new();
    private readonly TokenBucket _fileLine = new(1048576, 262144);
    private const double AllPickedSeconds = 3.0;
    private MapChoice[] _mapChoices = Array.Empty<MapChoice>();
    private readonly Dictionary<int, int> _mapPicks = new();
    internal const int MaxKit = 32;
    private bool _modeStarted;
    private int _toldFlow = -1;
    private readonly MatchVote _vote = new();
    public const int WatcherEntity = 65000;
    private readonly HashSet<int> _watching = new();

    // The time of the latest receive, for rate limits, quiet lines and joins.
    private double _now;

    /// <summary>Voice packets the host hears, taken since the last call.</summary>
    public IReadOnlyList<VoicePacket> TakeVoices()
    {
        var voices = _voices.ToArray();
        _voices.Clear();
        return voices;
    }

    /// <summary>
    /// Why a player id or an address is turned away, or null to let them in.
    /// </summary>
    public Func<string, string?>? Banned { get; set; }

    /// <summary>The identity of the player in a slot.</summary>
    public string? PlayerIdOf(int slot)
        => _clients.TryGetValue(slot, out ClientState? client) ? client.PlayerId : null;

    /// <summary>The identity of the player in a slot.</summary>
    public string? IdOf(int slot)
        => _clients.TryGetValue(slot, out ClientState? client) ? client.PlayerId : null;

    /// <summary>The ping the scoreboard shows. Zero when there is nothing to ask.</summary>
    public int PingOf(int slot) => PingOfSlot(slot);

    /// <summary>Take a player off the server and, unless told otherwise, bar them
    /// from coming back.</summary>
    public void Remove(int slot, string reason, bool bar = true)
    {
        if (!_clients.Remove(slot, out ClientState? client))
            return;
        if (bar)
            Bar(slot, client);
        _world.RemovePlayer(slot);
        Match.Leave(slot);
        _net.Disconnect(slot, reason);
    }

    /// <summary>Start the mode again on the next send, as a different one if given.</summary>
    public void RestartMode(IGameMode? mode = null)
    {
        if (mode is not null) Mode = mode;
        _modeStarted = false;
        _toldFlow = -1;
    }

    /// <summary>How a remote console command runs against this server.</summary>
    public Func<int, string, string, IReadOnlyList<string>>? Rcon { get; set; }

    private void ReadRcon(int slot, ClientState client, ref BitReader reader)
    {
        string what = reader.ReadString(64);
        string arguments = reader.ReadString(256);
        // Each console command spends a chat token, so console commands and chat share one rate
        // limit.
        if (reader.IsOverflowed || !client.Chat.TrySpend(_now, 1)) return;
        IReadOnlyList<string> lines = Rcon is null
            ? new[] { "This server has no remote console." }
            : Rcon(slot, what, arguments);
        _writer.Reset();
        _writer.WriteBits((uint)SessionMessage.Rcon, 8);
        // At most 64 reply lines are sent, each cut to 200 characters.
        int count = Math.Min(lines.Count, 64);
        _writer.WriteBits((uint)count, 8);
        for (int i = 0; i < count; i++)
            _writer.WriteString(lines[i], 200);
        _net.Send(slot, NetChannel.Reliable, _writer.AsSpan());
    }

    /// <summary>Where every player is, one line each.</summary>
    public IReadOnlyList<string> Where()
    {
        var lines = new List<string>();
        lines.AddRange(from player in Match.Players.Values
            select $"{player.Name} (slot {player.Slot}, {MatchState.TeamName(player.Team)}, "
                + $"{(player.IsAlive ? "alive" : "dead")}): {_world.Describe(player.Slot) ?? "not in the level"}");
        return lines;
    }

    /// <summary>Put one player where another is, a few metres to one side, looking at
    /// them. The console's answer is the line to say about it.</summary>
    public string Teleport(string who, string to, double metres)
    {
        MatchPlayer? mover = PlayerNamed(who);
        if (mover is null) return "No one is called '" + who + "'.";
        MatchPlayer? anchor = PlayerNamed(to);
        if (anchor is null) return "No one is called '" + to + "'.";

        string? error = _world.Teleport(mover.Slot, anchor.Slot, metres);
        return error is null
            ? $"{mover.Name} stands {metres:0.#} m in front of {anchor.Name}."
            : error;
    }

    /// <summary>
    /// Put off anyone who has been idle for this many seconds, and say so. Zero or
    /// under switches it off.
    /// </summary>
    public double IdleKickSeconds { get; set; }

    /// <summary>What is being voted on, open or not.</summary>
    public MatchVote Votes => _vote;

    /// <summary>Run a chat command as the host. False when the text is not one.</summary>
    public bool TryHostCommand(string text) => TryCommand(HostSlot, text);

    /// <summary>Changes the map for a passed vote: mission and mode in, the reason it
    /// could not out.</summary>
    public Func<int, string?, string?>? ChangeMap { get; set; }

    /// <summary>Event counts tried in turn when a snapshot does not fit.</summary>
    private static readonly int[] EventBudgets = [int.MaxValue, 8, 0];

    /// <summary>Move the session to a new level: commit the new world, put every
    /// client into it and tell them which entity is theirs there.</summary>
    public void Travel(IReplicatedWorld world, string map)
    {
        ArgumentNullException.ThrowIfNull(world);
        ArgumentNullException.ThrowIfNull(map);

        _world = world;
        Map = map;
        // Bumped before any Travel message is written, so each client is told the new epoch. The
        // byte wraps around after 255.
        _epoch++;
        _levelMarked = false;
        // Players still parked from the old level are dropped from the match, since their parked
        // entities do not carry over to the new world.
        foreach ((int Slot, double) away in _away.Values)
            Match.Leave(away.Slot);
        _away.Clear();
        LagCompensationHistory.Clear();
        world.LagCompensation = new LagCompensation(LagCompensationHistory, TickRate);
        if (Match.Players.TryGetValue(HostSlot, out MatchPlayer? host))
        {
            world.SetSkin(HostSlot, host.Skin);
            if (Mode.IsTeamMode) world.SetTeam(HostSlot, host.Team);
        }
        // Iterates a copy, because entries are replaced or removed inside the loop.
        foreach ((int slot, ClientState client) in _clients.ToArray())
        {
            // Watchers get the fixed watcher entity and take no body in the level. A client the
            // new level has no room for is put off the server.
            if ((client.Watching ? WatcherEntity : world.AddPlayer(slot, client.Name)) is not int entity)
            {
                _clients.Remove(slot);
                Match.Leave(slot);
                _net.Disconnect(slot, "no room in the level");
                continue;
            }
            if (!client.Watching)
            {
                world.SetSkin(slot, Match.Players.GetValueOrDefault(slot)?.Skin ?? "");
                if (Match.Players.TryGetValue(slot, out MatchPlayer? joined))
                    world.SetTeam(slot, joined.Team);
            }
            // A fresh ClientState drops the old level's snapshot history, event queues and
            // counters. Only the name, identity and watching flag carry over.
            _clients[slot] = new ClientState(client.Name, entity, client.PlayerId) { Watching = client.Watching };
            _writer.Reset();
            _writer.WriteBits((uint)SessionMessage.Travel, 8);  // travel
            _writer.WriteBits(_epoch, 8);
            _writer.WriteVarUInt((uint)entity);
            _writer.WriteString(map, 64);
            _net.Send(slot, NetChannel.Reliable, _writer.AsSpan());
        }
        // Everyone starts the new level alive, including those who were dead in the old one.
        foreach (MatchPlayer player in Match.Players.Values)
        {
            player.IsAlive = true;
            player.DiedAt = null;
        }
    }

    /// <summary>
    /// How far back a player's commands may be rewound: their round trip, three times
    /// their jitter and the interpolation delay, capped by how far the server will go.
    /// </summary>
    private int MaxRewindTicks(int slot)
    {
        NetStatistics? stats = _net.GetConnection(slot)?.Statistics;
        double interpolation = _world.LagCompensation?.InterpolationDelay ?? 0.1;
        // MaxUnlag caps the rewind. With a 0.08 s round trip, 0.01 s jitter and 0.1 s
        // interpolation, that is 0.21 s; at 30 ticks a second, ceil(6.3) is 7, plus 8 slack ticks
        // gives 15.
        double seconds = Math.Min(_world.LagCompensation?.MaxUnlag ?? 1.0,
            (stats?.RoundTripTime ?? 0) + (stats?.RoundTripJitter ?? 0) * 3 + interpolation);
        return (int)Math.Ceiling(seconds * TickRate) + RewindSlackTicks;
    }

    private int SlotOf(int entity)
    {
        foreach ((int slot, ClientState client) in _clients)
            if (client.Entity == entity) return slot;
        // The host's entity is 0 and has no client entry. Any other entity with no client gives
        // -1.
        return entity == 0 ? HostSlot : -1;
    }

    private void ReadMessage(int slot, ClientState client, byte[] data)
    {
        var reader = new BitReader(data);
        switch ((SessionMessage)reader.ReadBits(8))
        {
            case SessionMessage.Chat:
                if (SessionTalk.ReadChat(ref reader) is {} line && client.Chat.TrySpend(_now, 1)
                    && !TryCommand(slot, line.Text))
                    Say(line with { Entity = client.Entity, Kind = line.Kind == ChatKind.Team ? ChatKind.Team : ChatKind.Public }, slot);
                break;
            case SessionMessage.Mark:
                if (SessionTalk.ReadMark(ref reader) is {} mark && client.Marks.TrySpend(_now, 1))
                    Mark(mark with { Entity = client.Entity }, slot);
                break;
            case SessionMessage.Voice:
                if (SessionTalk.ReadVoice(ref reader) is {} voice
                    && client.Voice.TrySpend(_now, voice.Packet.Length))
                    Speak(voice with { Entity = client.Entity }, slot);
                break;
            case SessionMessage.Rcon:
                ReadRcon(slot, client, ref reader);
                break;
            case SessionMessage.FileWant:
                ReadFileWant(slot, ref reader);
                break;
            case SessionMessage.Ready:
                byte epoch = (byte)reader.ReadBits(8);
                if (!reader.IsOverflowed)
                    client.ReadyFor = epoch;
                break;
            // Commands tagged with another level's epoch fall to no case and are ignored, since
            // their ticks belong to the world that was left.
            case SessionMessage.Commands when reader.ReadBits(8) == _epoch:
                // The tick comes as two 32-bit halves, low half first, the same order the snapshot
                // writes use.
                long tick = reader.ReadBits(32) | ((long)reader.ReadBits(32) << 32);
                _commands.Clear();
                // _commands is shared scratch, so it is cleared before each read. A failed or
                // overflowed read drops the whole message before anything is acknowledged.
                if (reader.IsOverflowed || !_codec.Read(ref reader, _commands, tick)) return;
                // Acknowledging the tick moves the delta baseline forward and drops the events
                // that snapshot carried. It is done before the commands are pushed, and even when
                // the world has no buffer for this slot.
                client.History.Acknowledge(tick);
                client.Acknowledge(tick);
                UserCommandBuffer? buffer = _world.CommandsFor(slot);
                if (buffer is not null)
                {
                    // Set on every message, so the rewind limit follows the player's current round
                    // trip and jitter.
                    buffer.MaxRewindTicks = MaxRewindTicks(slot);
                    foreach (UserCommand command in _commands)
                    {
                        buffer.Push(in command);
                        // Only a real change of input counts as activity. Input that repeats or
                        // wobbles within 0.001 does not hold off the idle kick.
                        if (Differs(command.Channels, client.LastChannels))
                        {
                            client.ActiveAt = _now;
                            // Cloned, so a later command that reuses the array cannot change what
                            // the last input is compared against.
                            client.LastChannels = (float[])command.Channels.Clone();
                        }
                    }
                }
                break;
        }
    }

    /// <summary>Put a player off the server: turn their identity away from now on, both
    /// from their key and from their address, since that is what a rejoin usually costs.</summary>
    private void Bar(int slot, ClientState client)
    {
        _barred[client.PlayerId] = client.Name;
        string? address = AddressIdOf(slot);
        if (address is not null) _barred[address] = client.Name;
    }

    private void SendSnapshot(int slot, ClientState client, Snapshot snapshot,
        Snapshot? baseline, long tick)
    {
        // Tries all waiting events first, then at most eight, then none, so an event backlog
        // cannot stop the humans from being sent.
        foreach (int budget in EventBudgets)
        {
            Snapshot offered = client.WithEvents(snapshot, budget,
                out int impacts, out int senses);
            if (TrySendParts(slot, offered, baseline, tick))
            {
                client.NoteSent(tick, impacts, senses);
                return;
            }
        }

        // Nothing fitted in parts: send the whole snapshot reliably, at most once a second.
        if (client.WholeSentAt != long.MinValue && tick - client.WholeSentAt < TickRate)
            return;
        UserCommandBuffer? buffer = _world.CommandsFor(slot);
        long lastTaken = buffer?.LastTakenTick ?? -1;
        // -32768 is sent when nothing has been taken from the buffer yet. Otherwise the count is
        // capped so it fits the signed 16-bit field below.
        int buffered = buffer is null || buffer.LastTakenTick == long.MinValue
            ? -32768 : Math.Min(buffer.Buffered, 32767);
        Snapshot whole = client.WithEvents(snapshot, int.MaxValue,
            out int allImpacts, out int allSenses);
        _writer.Reset();
        _writer.WriteBits((uint)SessionMessage.Snapshot, 8);
        _writer.WriteBits(0, 8);  // first part
        _writer.WriteBits(1, 8);  // one part
        _writer.WriteBits(_epoch, 8);
        SnapshotCodec.Write(_writer, whole, baseline);
        // The last taken tick goes as two 32-bit halves, low half first.
        _writer.WriteBits((uint)lastTaken, 32);
        _writer.WriteBits((uint)(lastTaken >> 32), 32);
        // Cast through short and then ushort, so a negative count keeps its bit pattern in 16
        // bits.
        _writer.WriteBits((ushort)(short)buffered, 16);
        const int UnfragmentedLimit = 262144;
        // A snapshot this big is not sent at all, even reliably, and the rate limit is not
        // started. The next tick tries again.
        if (_writer.ByteCount > UnfragmentedLimit)
            return;  // too big to send whole
        _net.Send(slot, NetChannel.Reliable, _writer.AsSpan());
        // WholeSentAt is only set once a send goes out, so the once-a-second limit counts real
        // sends only.
        client.WholeSentAt = tick;
        client.NoteSent(tick, allImpacts, allSenses);
        client.SnapshotsSent++;
        client.SnapshotParts++;
        client.SnapshotBytes += _writer.ByteCount;
    }

    /// <summary>Split a snapshot's humans over as few parts as fit a packet, starting
    /// from the count that fitted last time. False when not even the most parts fit.</summary>
    private bool TrySendParts(int slot, Snapshot snapshot, Snapshot? baseline, long tick)
    {
        UserCommandBuffer? buffer = _world.CommandsFor(slot);
        long lastTaken = buffer?.LastTakenTick ?? -1;
        int buffered = buffer is null || buffer.LastTakenTick == long.MinValue
            ? -32768 : Math.Min(buffer.Buffered, 32767);
        _clients.TryGetValue(slot, out ClientState? client);
        // Starts from the part count that fitted last time; on each whole second it tries one
        // fewer, so a client whose snapshots shrank can drop back to fewer parts. With Parts 3 at
        // TickRate 30, ticks 30, 60 and so on try 2 first and other ticks try 3.
        int first = client is null ? 1 : Math.Max(1, client.Parts - (tick % TickRate == 0 ? 1 : 0));
        for (int parts = first; parts <= MaxSnapshotParts; parts++)
        {
            // Ceiling division: 10 humans over 3 parts gives 4 each, so the parts hold 4, 4 and 2.
            // The Math.Max keeps the divisor at least one.
            int each = (snapshot.Humans.Length + parts - 1) / Math.Max(1, parts);
            var packets = new List<byte[]>();
            for (int part = 0; part < parts; part++)
            {
                // Clamped so a later part of a small list starts at the end and carries no humans,
                // not past it. With 2 humans over 3 parts, each is 1 and the third part is empty.
                int start = Math.Min(part * each, snapshot.Humans.Length);
                ReplicatedHuman[] humans = snapshot.Humans
                    .AsSpan(start, Math.Min(each, snapshot.Humans.Length - start)).ToArray();
                // Only the first part carries the full state and the events. Later parts copy the
                // baseline's doors, lifts and the rest, so they add nothing new for the codec to
                // write, and they carry no impacts or senses, so each event is sent once.
                Snapshot piece = part == 0
                    ? snapshot with { Humans = humans }
                    : snapshot with
                    {
                        Humans = humans,
                        Doors = baseline?.Doors,
                        Lifts = baseline?.Lifts,
                        Cameras = baseline?.Cameras,
                        Wrecks = baseline?.Wrecks,
                        Projectiles = baseline?.Projectiles,
                        Tasks = baseline?.Tasks,
                        Impacts = null,
                        Senses = null,
                    };
                _writer.Reset();
                _writer.WriteBits((uint)SessionMessage.Snapshot, 8);
                _writer.WriteBits((uint)part, 8);
                _writer.WriteBits((uint)parts, 8);
                _writer.WriteBits(_epoch, 8);
                SnapshotCodec.Write(_writer, piece, baseline);
                _writer.WriteBits((uint)lastTaken, 32);
                _writer.WriteBits((uint)(lastTaken >> 32), 32);
                _writer.WriteBits((ushort)(short)buffered, 16);
                // A part over this many bytes means this part count is too coarse; break and try
                // one more part.
                if (_writer.ByteCount > 1157)
                    break;
                packets.Add(_writer.AsSpan().ToArray());
            }
            // Every part must fit before any is sent, so a client never gets part of a split that
            // was given up on.
            if (packets.Count != parts)
                continue;

            foreach (byte[] packet in packets)
            {
                // A single part goes sequenced, so an older whole snapshot is dropped after a
                // newer one. Parts of a split go unreliable, since the parts of one tick have no
                // order among themselves.
                _net.Send(slot, parts == 1 ? NetChannel.Sequenced : NetChannel.Unreliable, packet);
                if (_clients.TryGetValue(slot, out ClientState? sentTo))
                    sentTo.SnapshotBytes += packet.Length;
            }
            if (_clients.TryGetValue(slot, out ClientState? counted))
            {
                counted.SnapshotsSent++;
                counted.SnapshotParts += parts;
                counted.Parts = parts;
            }
            return true;
        }
        return false;
    }

    /// <summary>True when a dead player's words must not reach a living one, which
    /// is the case while a round of a round mode is live.</summary>
    private bool Withheld(int? speaker, int listener)
    {
        if (speaker is int from && from != listener && Mode is RoundMode
            && Mode.Flow.Phase == MatchPhase.Live && !Living(from))
            return Living(listener);
        return false;
    }

    /// <summary>Whether the player in that slot is in the match and alive.</summary>
    private bool Living(int slot)
        => Match.Players.TryGetValue(slot, out MatchPlayer? player) && player.IsAlive;

    /// <summary>Where files are read from for players who need them. Without it
    /// every list offered is empty.</summary>
    public ISessionFileSource? Files { get; set; }

    /// <summary>File bytes handed out so far.</summary>
    public long FileBytesSent { get; private set; }

    /// <summary>Players connected only to fetch files.</summary>
    public int SyncingCount => _syncing.Count;

    private SessionFileList ListFor(string map)
    {
        if (Files is null)
            return new SessionFileList(map, Array.Empty<SessionFile>());
        if (!_lists.TryGetValue(map, out SessionFileList? list))
        {
            list = GameplayFiles.Build(map, Files);
            _lists[map] = list;
        }
        return list;
    }

    private bool TryBeginSync(int slot, JoinRequest? request)
    {
        if (request?.Sync is not true) return false;
        // At most a quarter of the client slots, and at least one, may fetch files at once.
        if (_syncing.Count >= Math.Max(1, _net.MaxClients / 4))
        {
            _net.Disconnect(slot, "the server is busy sending files; try again in a moment");
            return true;
        }
        _syncing[slot] = _now;
        SendFileList(slot, Map);
        return true;
    }

    private void SendFileList(int slot, string map)
    {
        SessionFileList list = ListFor(map);
        _sends[slot] = new FileSend(list);
        _writer.Reset();
        list.Write(_writer);
        _net.Send(slot, NetChannel.Reliable, _writer.AsSpan());
    }

    private void ReadFileWant(int slot, ref BitReader reader)
    {
        string map = reader.ReadString(64);
        uint count = reader.ReadVarUInt();
        // A request is only taken for the list this player was last offered, and asks for at most
        // 1024 files.
        if (reader.IsOverflowed || count > 1024 || !_sends.TryGetValue(slot, out FileSend? send)
            || send.List.Map != map)
            return;
        for (int i = 0; i < (long)(ulong)count; i++)
        {
            uint index = reader.ReadVarUInt();
            if (reader.IsOverflowed) return;
            if (index < send.List.Files.Count)
            {
                // Each file may be asked for only a few times.
                if (send.Asks[index]++ < MaxAsksPerFile && !send.Wanted.Contains((int)index))
                    send.Wanted.Enqueue((int)index);
            }
        }
    }

    /// <summary>Push out as much of every asked-for file as the upload budget allows,
    /// and turn away anyone who has been fetching files too long.</summary>
    private void PumpFiles(double now)
    {
        foreach ((int slot, double since) in _syncing.ToArray())
        {
            if (now - since > SyncSeconds)
            {
                _net.Disconnect(slot, "the files took too long to send");
                ForgetFiles(slot);
            }
        }

        // A connection with 24 or more unacked reliable messages gets no new pieces this call.
        foreach ((int slot, FileSend send) in _sends)
        {
            NetConnection? connection = _net.GetConnection(slot);
            if (connection is null) continue;

            while (send.Wanted.Count > 0 && connection.PendingReliableCount < FileFragmentsInFlight)
            {
                int index = send.Wanted.Peek();
                SessionFile file = send.List.Files[index];
                // The file is read once, when its first piece goes, and checked against the list
                // before any bytes are sent.
                send.Data ??= Files?.Read(file.Path);
                if (send.Data is null || !file.Matches(send.Data))
                {
                    // The file is gone or changed: nothing right to give.
                    send.Wanted.Dequeue();
                    send.Data = null;
                    send.Offset = 0;
                    continue;
                }

                int count = (int)Math.Min(FilePieceSize, send.Data.Length - send.Offset);
                // The budget is shared across players. When it runs out the whole pump stops, and
                // later players wait until the next call. An empty file still spends one byte.
                if (!_fileLine.TrySpend(now, Math.Max(count, 1)))
                    return;  // the upload budget is spent until the next call

                _writer.Reset();
                _writer.WriteBits((uint)SessionMessage.File, 8);
                _writer.WriteString(send.List.Map, 64);
                _writer.WriteVarUInt((uint)index);
                _writer.WriteVarUInt((uint)send.Offset);
                _writer.WriteBytes(send.Data.AsSpan((int)send.Offset, count));
                _net.Send(slot, NetChannel.Reliable, _writer.AsSpan());

                send.Offset += count;
                FileBytesSent += count;
                if (send.Offset >= send.Data.Length)
                {
                    send.Wanted.Dequeue();
                    send.Data = null;
                    send.Offset = 0;
                }
            }
        }
    }

    private void ForgetFiles(int slot)
    {
        _syncing.Remove(slot);
        _sends.Remove(slot);
    }

    /// <summary>The vote on the next map as the host sees it, or null when no maps
    /// are offered.</summary>
    public NextMapVote? MapVote => VoteSeenBy(HostSlot);

    /// <summary>End the match as it stands.</summary>
    public void EndMatch() => Mode.EndNow(this, _tick);

    /// <summary>Offer up to four maps to vote on for the next level, to everyone.</summary>
    public void OfferMaps(IReadOnlyList<MapChoice> choices)
    {
        ArgumentNullException.ThrowIfNull(choices);
        _mapChoices = choices.Take(4).ToArray();
        _mapPicks.Clear();
        TellMapVote();
    }

    /// <summary>The map leading the vote, if any was picked. Taking it puts the vote
    /// away again.</summary>
    public MapChoice? TakeChosenMap()
    {
        NextMapVote? vote = VoteSeenBy(HostSlot);
        // Leading is negative when no one has picked.
        MapChoice? chosen = vote is { Leading: >= 0 and var pick } ? _mapChoices[pick] : null;
        _mapChoices = Array.Empty<MapChoice>();
        _mapPicks.Clear();
        TellMapVote();
        return chosen;
    }

    private void PickMap(int slot, int index)
    {
        if (index < 0 || index >= _mapChoices.Length || !Match.Players.ContainsKey(slot))
            return;
        if (_mapPicks.TryGetValue(slot, out int previous) && previous == index)
            return;
        _mapPicks[slot] = index;
        TellMapVote();
        // Once everyone has picked, the wait is cut short.
        if (Match.Players.Keys.Where(voter => voter >= 0).All(_mapPicks.ContainsKey))
            Mode.Flow.Hasten(_tick, AllPickedSeconds);
    }

    private NextMapVote? VoteSeenBy(int slot)
    {
        if (_mapChoices.Length == 0) return null;
        var tally = new int[_mapChoices.Length];
        foreach ((int voter, int index) in _mapPicks)
            if (Match.Players.ContainsKey(voter)) tally[index]++;
        return new NextMapVote(_mapChoices, tally,
            Match.Players.Keys.Count(voter => voter >= 0),
            _mapPicks.TryGetValue(slot, out int pick) ? pick : -1);
    }

    private void TellMapVote()
    {
        foreach (int slot in _clients.Keys)
        {
            _writer.Reset();
            _writer.WriteBits((uint)SessionMessage.MapVote, 8);
            NextMapVote.Write(_writer, VoteSeenBy(slot));
            _net.Send(slot, NetChannel.Reliable, _writer.AsSpan());
        }
    }

    /// <summary>The round of the objective mode. Null on any other mode.</summary>
    public ObjectiveRound? Round => (Mode as ObjectiveMode)?.Round;

    // ----- IModeHost -----

    IReplicatedWorld IModeHost.World => _world;
    IReadOnlyList<int> IModeHost.PlayerSlots
    {
        get { var slots = new List<int>(); slots.AddRange(Clients); slots.Add(HostSlot); return slots; }
    }
    IReadOnlyList<int> IModeHost.ClientSlots
    {
        get { var slots = new List<int>(); slots.AddRange(Clients); return slots; }
    }
    int IModeHost.SlotOf(int entity) => SlotOf(entity);

    /// <summary>Where the spawn sets are read from.</summary>
    public MpLayout? Layout { get; set; }

    /// <summary>Where the current mode's match stands.</summary>
    public MatchState CurrentMatch(long tick)
    {
        MatchFlow flow = Mode.Flow;
        return new MatchState(Mode.Id, flow.Phase, flow.Round, flow.Winner,
            flow.SecondsLeft(tick), WinnerName(flow.Winner), Mode.Report(tick));
    }

    private string WinnerName(int winner)
        => winner < 0 ? string.Empty
            : Mode.IsTeamMode ? MatchState.TeamName(winner)
            : Match.Players.TryGetValue(winner, out MatchPlayer? player) ? player.Name : string.Empty;

    /// <summary>How many times the mode has handed the host a weapon.</summary>
    public int HostHandedOver { get; private set; }

    bool IModeHost.Give(int slot, string weapon, int rounds)
    {
        if (!_world.Give(slot, weapon, rounds)) return false;
        if (slot == HostSlot) HostHandedOver++;
        if (slot != HostSlot && _clients.ContainsKey(slot))
        {
            _writer.Reset();
            _writer.WriteBits((uint)SessionMessage.Arms, 8);
            _writer.WriteString(weapon, 64);
            _writer.WriteVarUInt((uint)Math.Max(0, rounds));
            _net.Send(slot, NetChannel.Reliable, _writer.AsSpan());
        }
        return true;
    }

    /// <summary>Tell each rearmed client what kit it now carries.</summary>
    private void TellKits()
    {
        foreach (RearmedPlayer rearmed in _world.TakeRearmed())
        {
            if (rearmed.Slot == HostSlot || !_clients.ContainsKey(rearmed.Slot))
                continue;
            _writer.Reset();
            _writer.WriteBits((uint)SessionMessage.Kit, 8);
            _writer.WriteBool(rearmed.Fresh);
            int count = Math.Min(rearmed.Kit.Count, MaxKit);
            _writer.WriteVarUInt((uint)count);
            for (int i = 0; i < count; i++)
            {
                _writer.WriteString(rearmed.Kit[i].Item1, 64);
                _writer.WriteVarUInt((uint)Math.Max(0, rearmed.Kit[i].Item2));
            }
            _net.Send(rearmed.Slot, NetChannel.Reliable, _writer.AsSpan());
        }
    }

    void IModeHost.Respawn(int slot)
    {
        if (Match.Players.TryGetValue(slot, out MatchPlayer? player))
            _world.SetTeam(slot, player.Team);
        _world.Respawn(slot);
        if (player is not null)
        {
            player.IsAlive = true;
            player.DiedAt = null;
        }
    }

    /// <summary>The kills the host has seen announced.</summary>
    public KillFeed Feed { get; } = new();

    void IModeHost.Announce(int victim, int killer)
    {
        MatchPlayer? killedBy = killer < 0 ? null : Match.Players.GetValueOrDefault(killer);
        MatchPlayer? killed = Match.Players.GetValueOrDefault(victim);
        var note = new KillNote(killedBy is null || killer == victim ? string.Empty : killedBy.Name,
            killedBy?.Team ?? -1, killed?.Name ?? string.Empty, killed?.Team ?? -1);
        Feed.Add(note, _now);
        _writer.Reset();
        _writer.WriteBits((uint)SessionMessage.Kill, 8);
        note.Write(_writer);
        _net.Broadcast(NetChannel.Reliable, _writer.AsSpan());
    }

    void IModeHost.ResetLevel()
    {
        // The first call only marks where the level starts.
        if (!_levelMarked)
        {
            _world.MarkLevelStart();
            _levelMarked = true;
            return;
        }
        _world.ResetToLevelStart();
        _writer.Reset();
        _writer.WriteBits((uint)SessionMessage.Reset, 8);
        _net.Broadcast(NetChannel.Reliable, _writer.AsSpan());
    }

    private void TellCombat()
    {
        // Each note goes to the attacker and the victim; the host's are kept for it.
        foreach (CombatNote note in _world.TakeCombat())
        {
            int attacker = note.Attacker >= 0 ? SlotOf(note.Attacker) : -1;
            int receiver = note.Victim >= 0 ? SlotOf(note.Victim) : -1;
            // When the attacker and victim are the same, the note is sent only once.
            foreach (int to in attacker == receiver ? new[] { attacker } : new[] { attacker, receiver })
            {
                if (to == HostSlot) { _hostCombat.Add(note); continue; }
                if (to < 0 || !_clients.ContainsKey(to)) continue;
                _writer.Reset();
                _writer.WriteBits((uint)SessionMessage.Combat, 8);
                note.Write(_writer);
                _net.Send(to, NetChannel.Reliable, _writer.AsSpan());
            }
        }

        // Bounded in case nothing takes them.
        const int HostKeeps = 64;
        if (_hostCombat.Count > HostKeeps)
            _hostCombat.RemoveRange(0, _hostCombat.Count - HostKeeps);
    }

    /// <summary>Combat notes for the host, waiting to be taken.</summary>
    private readonly List<CombatNote> _hostCombat = new();

    /// <summary>The combat notes for the host since the last call.</summary>
    public IReadOnlyList<CombatNote> TakeHostCombat()
    {
        if (_hostCombat.Count == 0) return Array.Empty<CombatNote>();
        var notes = _hostCombat.ToArray();
        _hostCombat.Clear();
        return notes;
    }

    /// <summary>The key of the last mode report told to the clients.</summary>
    private string _toldReport = "";

    private void TellMatch(long tick)
    {
        ModeReport report = Mode.Report(tick);
        string toldReport = report.Key;
        // Told when the flow or the report changes, and every five seconds anyway.
        if (Mode.Flow.Version == _toldFlow && tick % (TickRate * 5) != 0 && toldReport == _toldReport)
            return;
        _toldFlow = Mode.Flow.Version;
        _toldReport = toldReport;
        _writer.Reset();
        _writer.WriteBits((uint)SessionMessage.State, 8);
        Mode.Flow.Write(_writer, Mode.Id, tick, WinnerName(Mode.Flow.Winner), report);
        _net.Broadcast(NetChannel.Reliable, _writer.AsSpan());
        if (_mapChoices.Length != 0) TellMapVote();
    }

    /// <summary>The team a player is asking for, by the names a player would type:
    /// 0 and 1 for the two sides, -1 for automatic, null for no team.</summary>
    public static int? TeamAsked(string? asked) => (asked ?? "").Trim().ToLowerInvariant() switch
    {
        "igi" or "good" or "1" => 0,
        "conspiracy" or "cons" or "bad" or "2" => 1,
        "auto" or "" or "3" => -1,
        _ => null
    };

    public string ChooseTeam(int slot, string asked)
    {
        if (!Mode.IsTeamMode) return "This mode has no teams.";
        if (!Match.Players.TryGetValue(slot, out MatchPlayer? player))
            return "You are not in the match.";

        int size(int team) => Match.Players.Values.Count(
            p => p.Slot >= 0 && p.Slot != slot && (p.NextTeam ?? p.Team) == team);

        int wanted;
        if (TeamAsked(asked) is int named) wanted = named;
        else return "Team: igi, conspiracy or auto.";

        int current = player.NextTeam ?? player.Team;

        if (wanted < 0)
        {
            int good = size(0), bad = size(1);
            // On a tie, auto keeps the current team. Otherwise it picks the smaller one. Sizes
            // leave this player out and count queued moves.
            wanted = good == bad ? current : good < bad ? 0 : 1;
        }

        string name = MatchState.TeamName(wanted);
        if (wanted == current)
            return player.NextTeam is not null ? $"You join {name} next round." : $"You are on {name}.";
        // A move that would leave the new team larger than the old is refused. Both counts leave
        // this player out.
        if (size(wanted) > size(current)) return $"{name} has too many players.";

        // In a live round, after freeze time, a living player is switched only at the next round.
        if (Mode is RoundMode && Mode.Flow.Phase == MatchPhase.Live
            && Mode.Report(_tick).FreezeLeft <= 0 && player.IsAlive)
        {
            player.NextTeam = wanted == player.Team ? null : wanted;
            return player.NextTeam is not null ? $"You join {name} next round." : $"You stay on {name}.";
        }

        player.NextTeam = null;
        player.Team = wanted;
        _world.SetTeam(slot, wanted);
        if (player.IsAlive)
            ((IModeHost)this).Respawn(slot);
        return $"You are on {name}.";
    }

    /// <summary>Let the network do its bookkeeping without reading anything.</summary>
    public void Poll(double now) => _net.Update(now);

    /// <summary>Read everything the network has: joins, leaves and messages.</summary>
    public void Receive(double now, long serverTick)
    {
        _now = now;
        _net.Update(now);
        foreach (int slot in _clients.Keys)
        {
            UserCommandBuffer? buffer = _world.CommandsFor(slot);
            if (buffer is not null)
                buffer.ServerTick = serverTick;
        }

        NetEvent netEvent = default;
        while (_net.TryReceive(out netEvent))
        {
            switch (netEvent.Kind)
            {
                case NetEventKind.Connected:
                    JoinRequest? request = JoinRequest.Decode(netEvent.Payload ?? Array.Empty<byte>());
                    // A player here to fetch files is not asked to prove who they are, and does
                    // not join.
                    if (TryBeginSync(netEvent.Peer, request))
                        continue;
                    BeginJoin(netEvent.Peer, request?.PlayerName ?? "player", request?.Skin ?? string.Empty);
                    NoteWatch(netEvent.Peer, request);
                    ApplyRates(netEvent.Peer, request);
                    continue;
                case NetEventKind.Disconnected:
                    // File fetchers and pending joins have no body, so nothing is parked for them.
                    if (_syncing.ContainsKey(netEvent.Peer))
                    {
                        ForgetFiles(netEvent.Peer);
                        continue;
                    }
                    if (_pending.Remove(netEvent.Peer))
                    {
                        _watching.Remove(netEvent.Peer);
                        ForgetFiles(netEvent.Peer);
                        continue;
                    }
                    ForgetFiles(netEvent.Peer);
                    // Watchers have no body, so a watcher who drops is simply forgotten.
                    if (_clients.Remove(netEvent.Peer, out ClientState? gone) && !gone.Watching)
                        Park(netEvent.Peer, gone.PlayerId, now);
                    continue;
                case NetEventKind.Message:
                    break;
                default:
                    continue;
            }

            byte[] data = netEvent.Message.Data;
            if (data.Length == 0)
                continue;
            if (_syncing.ContainsKey(netEvent.Peer))
            {
                var reader = new BitReader(data);
                if ((SessionMessage)reader.ReadBits(8) == SessionMessage.FileWant)
                    ReadFileWant(netEvent.Peer, ref reader);
            }
            else if (_pending.TryGetValue(netEvent.Peer, out PendingJoin? pending))
            {
                ReadProof(netEvent.Peer, pending, data);
            }
            else if (_clients.TryGetValue(netEvent.Peer, out ClientState? client))
            {
                ReadMessage(netEvent.Peer, client, data);
            }
        }
        ResolvePending(now);
    }

    /// <summary>The fewest snapshots a second a client may ask for.</summary>
    public int MinUpdateRate { get; set; } = 10;

    /// <summary>The lowest and highest byte rate a client may ask for.</summary>
    public (int, int) RateLimits { get; set; } = (16384, 1048576);

    private void ApplyRates(int slot, JoinRequest? request)
    {
        int asked = request?.UpdateRate is int rate && rate > 0 ? rate : TickRate;
        // The lower bound is capped at TickRate, so a high minimum cannot exceed the tick rate. At
        // 60 ticks and 20 asked for, the interval is 3.
        int updates = Math.Clamp(asked, Math.Min(MinUpdateRate, TickRate), TickRate);
        _intervals[slot] = (int)Math.Ceiling((double)TickRate / updates);
        if (request?.Rate is int bytes && bytes > 0 && _net.GetConnection(slot) is { } connection)
            connection.Rate = Math.Clamp(bytes, RateLimits.Item1, RateLimits.Item2);
    }

    /// <summary>Send a joining player the challenge their identity has to sign.</summary>
    private void BeginJoin(int slot, string name, string skin)
    {
        byte[] challenge = RandomNumberGenerator.GetBytes(16);
        _pending[slot] = new PendingJoin(name, skin, challenge, _now);
        _writer.Reset();
        _writer.WriteBits((uint)SessionMessage.Challenge, 8);
        foreach (byte value in challenge)
            _writer.WriteBits(value, 8);
        _net.Send(slot, NetChannel.Reliable, _writer.AsSpan());
    }

    private void ReadProof(int slot, PendingJoin pending, byte[] data)
    {
        var reader = new BitReader(data);
        // Only the first proof is taken: once a check is running or the join is anonymous, later
        // messages are ignored.
        if ((SessionMessage)reader.ReadBits(8) != SessionMessage.Proof
            || pending.Check is not null || pending.Anonymous)
            return;
        byte[] key = ReadBytes(ref reader, 65);
        byte[] signature = ReadBytes(ref reader, 64);
        if (reader.IsOverflowed)
            return;
        // An empty key means none was given or its length was over the limit. The player is let in
        // anonymously unless identity is required and a verifier exists to check it.
        if (key.Length == 0 || _verifier is null)
        {
            if (RequireIdentity && _verifier is not null)
            {
                _pending.Remove(slot);
                _watching.Remove(slot);
                _net.Disconnect(slot, "this server lets in only games that can say who they are");
                return;
            }
            pending.Anonymous = true;
            return;
        }
        pending.Key = key;
        // The proof is bound to the protocol id, the challenge and the connection's channel
        // binding, so a signature made for another server or connection does not check here.
        pending.Check = _verifier.VerifyAsync(key,
            PlayerIdentities.ProofOf(_protocolId, pending.Challenge,
                _net.GetConnection(slot)?.ChannelBinding ?? Array.Empty<byte>()),
            signature);
    }

    /// <summary>Let in the joins whose proof has been checked, and turn away the ones
    /// that failed or took too long.</summary>
    private void ResolvePending(double now)
    {
        foreach ((int slot, PendingJoin pending) in _pending.ToArray())
        {
            // Anonymous players get a fresh random id on every join, so nothing parked or barred
            // under an earlier one matches them.
            if (pending.Anonymous)
            {
                _pending.Remove(slot);
                Join(slot, pending.Name, pending.Skin,
                    "anon-" + Convert.ToHexStringLower(RandomNumberGenerator.GetBytes(8)));
            }
            else if (pending.Check is { IsCompleted: true } check)
            {
                _pending.Remove(slot);
                // A check that threw or was cancelled is treated as a failed proof.
                if (check.IsCompletedSuccessfully && check.Result)
                    Join(slot, pending.Name, pending.Skin, PlayerIdentities.IdOf(pending.Key));
                else
                    _net.Disconnect(slot, "your identity could not be checked");
            }
            else if (now - pending.Since > ProofTimeout)
            {
                _pending.Remove(slot);
                _net.Disconnect(slot, "your game never said who it is");
            }
        }
    }

    /// <summary>
    /// A length over most gives an empty array without reading the bytes. The caller reads this as
    /// "no key", and the reader is then out of step for the fields after it.
    /// </summary>
    private static byte[] ReadBytes(ref BitReader reader, int most)
    {
        uint count = reader.ReadVarUInt();
        if (count > most)
            return Array.Empty<byte>();
        var bytes = new byte[(int)count];
        for (int i = 0; i < bytes.Length; i++)
            bytes[i] = (byte)reader.ReadBits(8);
        return bytes;
    }

    /// <summary>Run the match for a tick and send everyone what they need of it.</summary>
    public void Send(double now, long tick)
    {
        TickSay(now);
        // Copied with ToArray before the loop, because parked entries are removed from _away
        // inside it.
        foreach ((string playerId, (int Entity, double AwaySince) away) in _away
            .Where(entry => now - entry.Value.Item2 > Match.Rules.RejoinSeconds).ToArray())
        {
            _world.ForgetPlayer(away.Entity);
            // A parked player is in the match under their parked entity, the slot Park moved them
            // to, so that entity is what leaves.
            Match.Leave(away.Entity);
            _away.Remove(playerId);
        }
        // The mode starts here on the first send after construction or RestartMode, not when it is
        // set, so it starts against the tick being run.
        if (!_modeStarted)
        {
            _modeStarted = true;
            Mode.Start(this, tick);
        }
        _tick = tick;
        PumpFiles(now);
        // Applied before the mode ticks, so this tick runs with the current money settings.
        if (UsesMoneySettings)
            Match.Rules = NetCVars.WithMoney(Match.Rules);
        Mode.Tick(this, tick, _world.TakeDeaths());
        TellKits();
        TellCombat();
        TellMatch(tick);
        if (tick % TickRate == 0)
        {
            _writer.Reset();
            _writer.WriteBits((uint)SessionMessage.Scoreboard, 8);
            CurrentScoreboard().Write(_writer);
            _net.Broadcast(NetChannel.Reliable, _writer.AsSpan());
        }

        byte[]? level = _world.CaptureLevel();
        if (level is not null)
        {
            // Sent to whoever has a different one, and to everyone once a second.
            foreach (ClientState client in _clients.Values.Where(c => tick % TickRate == 0
                || c.Level is null || !c.Level.AsSpan().SequenceEqual(level)))
                client.Level = level;
            foreach ((int slot, ClientState client) in _clients)
            {
                // A reference test: clients whose stored level equals the new bytes but was not
                // just reassigned are skipped.
                if (client.Level != level)
                    continue;
                _writer.Reset();
                _writer.WriteBits((uint)SessionMessage.Level, 8);
                _writer.WriteVarUInt((uint)level.Length);
                foreach (byte value in level)
                    _writer.WriteBits(value, 8);
                _net.Send(slot, NetChannel.Reliable, _writer.AsSpan());
                client.LevelMessages++;
                client.LevelBytes += _writer.ByteCount;
            }
        }

        Snapshot snapshot = _world.Capture(tick);
        LastSnapshot = snapshot;
        LagCompensationHistory.Add(snapshot);
        // Every client queues the events, even those whose snapshot is skipped this tick, so
        // nothing is lost between sends.
        foreach (ClientState client in _clients.Values)
            client.Queue(snapshot.Impacts, snapshot.Senses);
        foreach ((int slot, ClientState client) in _clients)
        {
            // A client gets a snapshot every N ticks, where N is the larger of the server interval
            // and the client's own. Both are at least 1.
            if (tick % Math.Max(Math.Max(1, SnapshotInterval), _intervals.GetValueOrDefault(slot, 1)) != 0)
                continue;
            NetConnection? connection = _net.GetConnection(slot);
            if (connection is not null && connection.IsChokedAt(now))
            {
                client.SnapshotsChoked++;
            }
            else
            {
                // A snapshot goes into the history only when it is sent. A choked client keeps its
                // old baseline and gets no snapshot.
                client.History.Add(snapshot);
                SendSnapshot(slot, client, snapshot, client.History.Baseline, tick);
            }
        }
        _net.Flush(now);
    }

    /// <summary>Everyone connected and not here to watch the game.</summary>
    public IEnumerable<int> Clients => _clients.Where(c => !c.Value.Watching).Select(c => c.Key);

    /// <summary>The name of the player in a slot.</summary>
    public string? NameOf(int slot) => _clients.TryGetValue(slot, out ClientState? c) ? c.Name : null;

    /// <summary>One line per client on how their connection and their data are doing
    /// over the last <paramref name="seconds"/>, then the world's combat report. The
    /// counters start again from zero.</summary>
    public IEnumerable<string> Diagnose(double seconds, Func<NetAddress, string>? route = null)
    {
        double window = Math.Max(0.001, seconds);
        var lines = new List<string>();
        foreach ((int slot, ClientState client) in _clients)
        {
            NetConnection? connection = _net.GetConnection(slot);
            NetStatistics? statistics = connection?.Statistics;
            UserCommandBuffer? commands = _world.CommandsFor(slot);
            lines.Add(string.Create(CultureInfo.InvariantCulture, $"to {client.Name} (slot {slot}): " +
                $"rtt {statistics?.RoundTripTime * 1000:F0} ms jitter {statistics?.RoundTripJitter * 1000:F0} ms " +
                $"loss {statistics?.PacketLoss * 100:F1}% " +
                $"resends {statistics?.ReliableResends} unacked {connection?.PendingReliableCount} backlog {connection?.Backlog} B choked {connection?.IsChoked} | " +
                $"out {statistics?.BytesSentPerSecond / 1024:F1} KiB/s in {statistics?.BytesReceivedPerSecond / 1024:F1} KiB/s | " +
                $"snapshots {client.SnapshotsSent / window:F1}/s skipped {client.SnapshotsChoked / window:F1}/s parts {(client.SnapshotsSent == 0 ? 0 : (double)client.SnapshotParts / client.SnapshotsSent):F1} " +
                $"avg {(client.SnapshotsSent == 0 ? 0 : client.SnapshotBytes / client.SnapshotsSent)} B | level {client.LevelMessages / window:F1}/s {client.LevelBytes / window / 1024:F1} KiB/s | " +
                $"commands waiting {commands?.Buffered} | {(connection is null || route is null ? "-" : route(connection.RemoteAddress))}"));
            client.SnapshotsSent = client.SnapshotsChoked = client.SnapshotParts = 0;
            client.SnapshotBytes = client.LevelBytes = client.LevelMessages = 0;
        }
        lines.AddRange(_world.TakeCombatReport());
        return lines;
    }

    /// <summary>The scoreboard as it stands.</summary>
    public Scoreboard CurrentScoreboard()
        => Scoreboard.Of(Match, slot => EntityOfSlot(slot), slot => PingOfSlot(slot));

    /// <summary>Round trip to a player who is here, zero toward one who has gone; the
    /// host is on the server's own machine, so there is nothing to ask about it.</summary>
    private int PingOfSlot(int slot)
    {
        if (slot == HostSlot || _net.GetConnection(slot) is not { } connection)
            return 0;
        return (int)Math.Round(connection.Statistics.RoundTripTime * 1000);
    }

    private int EntityOfSlot(int slot)
    {
        if (slot == HostSlot) return HostEntity;
        return _clients.TryGetValue(slot, out ClientState? client) ? client.Entity : -1;
    }

    /// <summary>
    /// Take a player's line away and keep their place in it for a while, under their
    /// identity. An earlier place kept for them is given up.
    /// </summary>
    private void Park(int slot, string playerId, double now)
    {
        // A player parked twice gives up the older body, so one identity never holds two parked
        // places.
        if (_away.Remove(playerId, out (int Entity, double AwaySince) earlier))
        {
            _world.ForgetPlayer(earlier.Entity);
            Match.Leave(earlier.Entity);
        }

        // Parked entities count down from -2, so they never clash with real slots or with -1, the
        // "none" value.
        int entity = _nextParked--;
        if (_world.ParkPlayer(slot, entity))
        {
            Match.Move(slot, entity);
            _away[playerId] = (entity, now);
        }
        else
        {
            // When the world cannot park the body, the player leaves the match at once and nothing
            // is kept for a rejoin.
            Match.Leave(slot);
        }
    }

    /// <summary>
    /// Put off an older line of the same player that has gone quiet. A crash or a game
    /// that died before it could say goodbye leaves the old connection looking open;
    /// waiting out a timeout would keep the player away from their own game.
    /// </summary>
    private void ReplaceQuietLine(string playerId)
    {
        foreach ((int otherSlot, ClientState client) in _clients)
        {
            if (client.PlayerId != playerId) continue;
            NetConnection? other = _net.GetConnection(otherSlot);
            // A line heard from within the last second is still live and is left alone. Two live
            // lines under one identity can then both stay on.
            if (other is null || _now - other.LastReceiveTime < QuietLineSeconds) continue;

            // Removed from _clients before parking, so the Disconnected event that follows does
            // not park the player a second time.
            _clients.Remove(otherSlot);
            Park(otherSlot, playerId, _now);
            _net.Disconnect(otherSlot, "you joined again on another line");
            return;
        }
    }

    /// <summary>
    /// Let a checked player in: as a watcher if they asked to be one, otherwise into
    /// the body parked under their identity or a new one.
    /// </summary>
    private void Join(int slot, string name, string skin, string playerId)
    {
        if (TurnedAway(slot, playerId) is {} barred)
        { _net.Disconnect(slot, barred); return; }

        // The watch request is taken out here, so it holds for this one join only.
        if (_watching.Remove(slot))
        { Watch(slot, name, playerId); return; }  // nothing parked, nothing in the match

        // Run before the away lookup, so the body of a quiet line that has just been parked is the
        // one taken back below.
        ReplaceQuietLine(playerId);

        name = UniqueName(name, playerId);
        int? entity = null;
        if (_away.Remove(playerId, out (int Entity, double AwaySince) earlier)
            && _world.UnparkPlayer(earlier.Entity, slot) is int back)
        {
            entity = back;
            // The match entry is moved from the parked entity back to the new slot, so score and
            // team carry over.
            Match.Move(earlier.Entity, slot);
        }
        entity ??= _world.AddPlayer(slot, name);
        if (entity is null)
        {
            _net.Disconnect(slot, "no room in the level");
            return;
        }

        _clients[slot] = new ClientState(name, entity.Value, playerId);
        // A player taken back from parking is already in the match and keeps their team. Only new
        // ones are given a team by the mode.
        if (!Match.Players.ContainsKey(slot))
        {
            int team = Mode.TeamFor(this, slot);
            Match.Join(slot, name, team);
            _world.SetTeam(slot, team);
        }
        Match.Players[slot].Skin = skin;
        _world.SetSkin(slot, skin);
        Welcome(slot, entity.Value);
    }

    /// <summary>Why a player is turned away: barred by identity or address, or by
    /// <see cref="Banned"/>. Null lets them in.</summary>
    private string? TurnedAway(int slot, string playerId)
    {
        string? address = AddressIdOf(slot);
        // Barred both by identity and by address, so a new key on the same address is still turned
        // away.
        if (_barred.ContainsKey(playerId) || (address is not null && _barred.ContainsKey(address)))
            return "the host removed you from this room";
        // Banned is asked about the identity first and the address only when the identity gives no
        // reason.
        return Banned?.Invoke(playerId) ?? (address is null ? null : Banned?.Invoke(address));
    }

    /// <summary>Whether a player of this name was put off the server.</summary>
    public bool IsBarred(string name) => _barred.ContainsValue(name);

    private string UniqueName(string name, string playerId)
    {
        bool Taken(string candidate) => _clients.Values.Any(client => client.Name == candidate)
            || (Match.Players.TryGetValue(HostSlot, out MatchPlayer? host) && host.Name == candidate);

        if (!Taken(name)) return name;
        // Counts up from 2 until a free name turns up, such as "Sam (2)" and then "Sam (3)". The
        // host's name counts as taken too.
        for (int i = 2; ; i++)
        {
            string candidate = string.Create(CultureInfo.InvariantCulture, $"{name} ({i})");
            if (!Taken(candidate)) return candidate;
        }
    }

    /// <summary>Remove a player on the host's own say-so and bar them.</summary>
    public void Kick(int slot)
    {
        if (!_clients.Remove(slot, out ClientState? client)) return;
        Bar(slot, client);
        _world.RemovePlayer(slot);
        Match.Leave(slot);
        _net.Disconnect(slot, "the host removed you from this room");
    }

    /// <summary>The host's own chat line, to everyone or, as team talk, to their side.</summary>
    public void Say(string text, bool team = false)
        => Say(new ChatLine(0, text, team ? ChatKind.Team : ChatKind.Public), HostSlot);

    /// <summary>A line from no one -- what the server has to say.</summary>
    public void Announce(string text) => Say(new ChatLine(-1, text, ChatKind.Server), null);

    /// <summary>Put a place on the host's feed, and send it to everyone else.</summary>
    public void Mark(Int3 position) => Mark(new WorldMark(0, position), HostSlot);

    /// <summary>Say a packet the host's client just encoded, to everyone else.</summary>
    public void Speak(ReadOnlySpan<byte> packet)
        => Speak(new VoicePacket(0, packet.ToArray()), null);

    private void Speak(VoicePacket voice, int? except)
    {
        int speaker = except ?? HostSlot;
        // The host hears remote voice unless it is withheld. Voice from the host itself is never
        // added to its own list.
        if (except is not null && !Withheld(speaker, HostSlot))
            _voices.Add(voice);
        _writer.Reset();
        SessionTalk.WriteVoice(_writer, voice.Entity, voice.Packet);
        foreach (int slot in _clients.Keys)
            if (slot != except && !Withheld(speaker, slot))
                _net.Send(slot, NetChannel.Unreliable, _writer.AsSpan());
    }

    /// <summary>Chat lines the host hears, taken since the last call.</summary>
    public IReadOnlyList<ChatLine> TakeChat()
    {
        var lines = _heard.ToArray();
        _heard.Clear();
        return lines;
    }

    /// <summary>Marks the host sees, taken since the last call.</summary>
    public IReadOnlyList<WorldMark> TakeMarks()
    {
        var marks = _marked.ToArray();
        _marked.Clear();
        return marks;
    }

    private void Say(ChatLine line, int? speaker)
    {
        // Team chat is limited to a side only in a team mode and only when the speaker is in the
        // match. Otherwise it goes to everyone who hears.
        int? team = line.Kind == ChatKind.Team && Mode.IsTeamMode && speaker is int from
            && Match.Players.TryGetValue(from, out MatchPlayer? talker) ? talker.Team : null;

        bool Hears(int slot)
        {
            if (team is int side && (!Match.Players.TryGetValue(slot, out MatchPlayer? listener)
                || listener.Team != side))
                return false;
            return !Withheld(speaker, slot);
        }

        // Speakers always get their own line back, even when it would be withheld from them.
        if (Hears(HostSlot) || speaker == HostSlot)
            _heard.Add(line);
        _writer.Reset();
        SessionTalk.WriteChat(_writer, line.Entity, line.Text, line.Kind);
        foreach (int slot in _clients.Keys)
            if (Hears(slot) || slot == speaker)
                _net.Send(slot, NetChannel.Reliable, _writer.AsSpan());
    }

    private void Mark(WorldMark mark, int speaker)
    {
        if (!Withheld(speaker, HostSlot))
            _marked.Add(mark);
        _writer.Reset();
        SessionTalk.WriteMark(_writer, mark.Entity, mark.Position);
        foreach (int slot in _clients.Keys)
            if (!Withheld(speaker, slot))
                _net.Send(slot, NetChannel.Reliable, _writer.AsSpan());
    }

    /// <summary>Tell every client the server is going to another map, and offer the
    /// files it needs.</summary>
    public void AnnounceGoing(string map)
    {
        ArgumentNullException.ThrowIfNull(map);
        // Each announcement has its own number, so a ready message for an earlier announcement
        // does not count.
        _going++;
        _writer.Reset();
        _writer.WriteBits((uint)SessionMessage.Going, 8);
        _writer.WriteBits(_going, 8);
        _writer.WriteString(map, 64);
        foreach ((int slot, ClientState client) in _clients)
        {
            // Readiness is cleared before the message goes out, so only a reply to this
            // announcement counts.
            client.ReadyFor = null;
            _net.Send(slot, NetChannel.Reliable, _writer.AsSpan());
        }
        foreach (int slot in _clients.Keys)
            SendFileList(slot, map);
    }

    /// <summary>Whether every client is ready for the map last announced.</summary>
    public bool EveryoneReady
        => _clients.Values.All(c => c.ReadyFor is byte ready ? ready == _going : _going == 0);

    public void Flush(double now)
    {
        PumpFiles(now);
        _net.Flush(now);
    }

    /// <summary>
    /// Let networked players through only when they can prove who they are.
    /// Anonymous joins stay on for tests, bots, and direct-address debugging.
    /// </summary>
    public bool RequireIdentity { get; set; } = true;

    /// <summary>The network address of a remote player, in the identity shape.</summary>
    public string? AddressIdOf(int slot)
        => _net.GetConnection(slot) is { } connection
            && connection.RemoteAddress is { Kind: NetAddressKind.Ip } address
                ? "ip-" + address.Host.ToString("x32", CultureInfo.InvariantCulture)
                : null;

    private bool TryCommand(int slot, string text)
    {
        // Only text starting with '!' or '/' is a command. Anything else is chat.
        if (text is not ['!' or '/', ..]) return false;
        string[] words = text[1..].Split(' ', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries);
        if (words.Length == 0) return false;
        string verb = words[0].ToLowerInvariant();
        switch (verb)
        {
            case "yes" or "y" or "f1":
                Tell(slot, _vote.Say(slot, true) ? "You voted yes. " + Tally() : "There is no vote to say yes to.");
                return true;
            case "no" or "n" or "f2":
                Tell(slot, _vote.Say(slot, false) ? "You voted no. " + Tally() : "There is no vote to say no to.");
                return true;
            // A single digit picks a map only while maps are on offer: 1 picks the first, index 0.
            case [>= '1' and <= '9'] when _mapChoices.Length != 0:
                PickMap(slot, verb[0] - '1');
                return true;
            case "team" or "jointeam":
                Tell(slot, ChooseTeam(slot, string.Join(' ', words[1..])));
                return true;
            case "buy" or "b":
                Tell(slot, Mode.Buy(this, slot, string.Join(' ', words[1..]), _tick));
                return true;
            case "endmatch" when slot == HostSlot:
                EndMatch();
                return true;
            case "vote" or "callvote":
                CallVote(slot, words[1..]);
                return true;
            default:
                return false;
        }
    }

    private void CallVote(int slot, string[] words)
    {
        if (!Match.Players.ContainsKey(slot))
        {
            Tell(slot, "Only a player can call a vote.");
            return;
        }

        (VoteResult Vote, string What)? asked = words switch
        {
            ["kick", .. var named] when named.Length > 0 => PlayerNamed(string.Join(' ', named)) is { } player
                ? (new VoteResult(VoteKind.Kick, player.Slot, 0, ""), "put " + player.Name + " off the server")
                : null,
            ["map", var mission, .. var rest] when int.TryParse(mission, NumberStyles.Integer,
                    CultureInfo.InvariantCulture, out int number) && number > 0
                => (new VoteResult(VoteKind.Map, -1, number, rest is [var mode, ..] ? mode.ToLowerInvariant() : string.Empty),
                    rest is [var shown, ..] ? $"go on to mission {number}, {shown.ToUpperInvariant()}" : $"go on to mission {number}"),
            ["scramble"] => (new VoteResult(VoteKind.Scramble, -1, 0, ""), "deal the teams again and start over"),
            ["restart"] => (new VoteResult(VoteKind.Restart, -1, 0, ""), "start the match over"),
            _ => null
        };

        if (asked is not { } call)
        {
            Tell(slot, "Votes: /vote kick <name>, /vote map <mission> [mode], /vote scramble, /vote restart; then /yes or /no.");
            return;
        }
        if (call.Vote.Kind == VoteKind.Map && ChangeMap is null)
        {
            Tell(slot, "This server doesn't change map by vote.");
            return;
        }
        if (call.Vote.Kind == VoteKind.Map && call.Vote.Mode.Length > 0 && !GameModes.All.Contains(call.Vote.Mode))
        {
            Tell(slot, $"'{call.Vote.Mode}' is not a mode: {string.Join(", ", GameModes.All)}.");
            return;
        }
        string? refused = _vote.Call(slot, call.Vote, call.What, _now);
        if (refused is not null)
        {
            Tell(slot, "Can't call that vote: " + refused + ".");
            return;
        }
        string caller = Match.Players[slot].Name;
        Announce(string.Create(CultureInfo.InvariantCulture,
            $"{caller} calls a vote to {call.What}. /yes or /no -- 30 s. {Tally()}"));
    }

    /// <summary>Settle a vote that has run its course, and put off anyone idle too long.</summary>
    private void TickSay(double now)
    {
        // Only players with a non-negative slot vote, so parked players are not counted.
        if (_vote.Settle([.. Match.Players.Keys.Where(slot => slot >= 0)], now, out bool passed) is { } result)
        {
            string what = result.Kind switch
            {
                VoteKind.Kick => "the kick",
                VoteKind.Map => "the change of map",
                VoteKind.Scramble => "the scramble",
                _ => "the restart"
            };
            Announce(passed ? "The vote for " + what + " passed." : "The vote for " + what + " failed.");
            if (passed)
                Carry(result);
        }

        if (IdleKickSeconds <= 0)
            return;
        // Iterates a copy, since Remove changes _clients. The kick does not bar the player, so
        // they can rejoin.
        foreach ((int slot, ClientState client) in _clients.ToArray())
        {
            // ActiveAt starts as NaN and any comparison with NaN is false, so a player who has
            // sent no input is never put off for it.
            if (!client.Watching && now - client.ActiveAt > IdleKickSeconds)
            {
                string name = client.Name;
                Remove(slot, "idle too long", false);
                Announce(name + " was put off for standing idle.");
            }
        }
    }

    private void Carry(VoteResult vote)
    {
        switch (vote.Kind)
        {
            case VoteKind.Kick:
                if (_clients.ContainsKey(vote.Slot))
                    Remove(vote.Slot, "voted off by the other players");
                break;
            case VoteKind.Map:
                if (ChangeMap?.Invoke(vote.Mission, vote.Mode.Length > 0 ? vote.Mode : null) is { } refused)
                    Announce("The map can't change: " + refused);
                break;
            case VoteKind.Scramble:
                Scramble();
                RestartMode();
                break;
            case VoteKind.Restart:
                RestartMode();
                break;
        }
    }

    /// <summary>Deal every player into the two teams again at random.</summary>
    private void Scramble()
    {
        int[] slots = Match.Players.Keys.ToArray();
        // Seeded from the clock in milliseconds. The parked slots are dealt into teams too.
        new Random((int)(_now * 1000)).Shuffle(slots);
        for (int i = 0; i < slots.Length; i++)
        {
            // Players alternate between the two teams in the shuffled order, so the sides differ
            // by at most one.
            Match.Players[slots[i]].Team = i % 2 != 0 ? 1 : 0;
            Match.Players[slots[i]].NextTeam = null;
        }
    }

    /// <summary>The player with this name, or the only one whose name starts with it.</summary>
    private MatchPlayer? PlayerNamed(string name)
    {
        MatchPlayer? exact = Match.Players.Values.FirstOrDefault(
            p => string.Equals(p.Name, name, StringComparison.OrdinalIgnoreCase));
        if (exact is not null)
            return exact;
        MatchPlayer[] starting = Match.Players.Values
            .Where(p => p.Name.StartsWith(name, StringComparison.OrdinalIgnoreCase)).ToArray();
        // A prefix that fits more than one player matches no one.
        return starting.Length == 1 ? starting[0] : null;
    }

    private string Tally()
        => string.Create(CultureInfo.InvariantCulture, $"Yes {_vote.Yes}, no {_vote.No}.");

    /// <summary>A server line for one player only.</summary>
    private void Tell(int slot, string text)
    {
        _writer.Reset();
        SessionTalk.WriteChat(_writer, -1, text, ChatKind.Server);
        if (slot == HostSlot)
        {
            _heard.Add(new ChatLine(-1, text, ChatKind.Server));
            return;
        }
        _net.Send(slot, NetChannel.Reliable, _writer.AsSpan());
    }

    private static bool Differs(float[] channels, float[]? last)
    {
        // Channel arrays of different lengths count as different input.
        if (last is null || last.Length != channels.Length)
            return true;
        for (int i = 0; i < channels.Length; i++)
            if (Math.Abs(channels[i] - last[i]) > 0.001f)
                return true;
        return false;
    }

    private void NoteWatch(int slot, JoinRequest? request)
    {
        if (request?.Watch == true)
            _watching.Add(slot);
        else
            _watching.Remove(slot);
    }

    /// <summary>Let a player in to watch only: no body, nothing in the match.</summary>
    private void Watch(int slot, string name, string playerId)
    {
        _clients[slot] = new ClientState(name, WatcherEntity, playerId) { Watching = true };
        Welcome(slot, WatcherEntity);
    }

    /// <summary>Tell a joining client which entity is theirs and which level they are
    /// loading, then offer the files it needs.</summary>
    private void Welcome(int slot, int entity)
    {
        _writer.Reset();
        _writer.WriteBits((uint)SessionMessage.Welcome, 8);
        _writer.WriteVarUInt((uint)entity);
        _writer.WriteVarUInt((uint)TickRate);
        _writer.WriteString(Map, 64);
        _writer.WriteBits(_epoch, 8);
        _writer.WriteString(Mode.Id, 16);
        _net.Send(slot, NetChannel.Reliable, _writer.AsSpan());
        SendFileList(slot, Map);
    }

    /// <summary>Who is negotiating a join: the challenge that must be answered, since
    /// when, and the check of the answer once there is one.</summary>
    private sealed class PendingJoin
    {
        public PendingJoin(string name, string skin, byte[] challenge, double since)
        {
            Name = name;
            Skin = skin;
            Challenge = challenge;
            Since = since;
        }

        public string Name { get; }
        public string Skin { get; }
        public byte[] Challenge { get; }
        public double Since { get; }
        public byte[] Key { get; set; } = Array.Empty<byte>();
        public Task<bool>? Check { get; set; }
        public bool Anonymous { get; set; }
    }

    private sealed class ClientState
    {
        private const int MostWaiting = 512;
        private readonly List<ReplicatedImpact> _impacts = new();
        private readonly List<ReplicatedSense> _senses = new();
        private uint _impactBase;
        private uint _senseBase;
        private readonly SortedDictionary<long, (uint Impacts, uint Senses)> _sent = new();

        public ClientState(string name, int entity, string playerId)
        {
            Name = name;
            PlayerId = playerId;
            Entity = entity;
        }

        public bool Watching { get; init; }
        public string Name { get; }
        public string PlayerId { get; }
        public int Entity { get; }
        public SnapshotHistory History { get; } = new(64);
        public TokenBucket Chat { get; } = new(1, 5);
        public TokenBucket Marks { get; } = new(2, 6);
        public TokenBucket Voice { get; } = new(8192, 16384);
        public byte[]? Level { get; set; }
        public byte? ReadyFor { get; set; }
        public int SnapshotsSent { get; set; }
        public int SnapshotsChoked { get; set; }
        public int SnapshotParts { get; set; }
        public int Parts { get; set; } = 1;
        public long SnapshotBytes { get; set; }
        public int LevelMessages { get; set; }
        public double ActiveAt { get; set; } = double.NaN;
        public float[]? LastChannels { get; set; }
        public long LevelBytes { get; set; }
        public long WholeSentAt { get; set; } = long.MinValue;

        /// <summary>Queue a snapshot's events until the client acknowledges them.</summary>
        public void Queue(ReplicatedImpact[]? impacts, ReplicatedSense[]? senses)
        {
            Add(_impacts, impacts, ref _impactBase);
            Add(_senses, senses, ref _senseBase);
        }

        /// <summary>The snapshot with as many waiting events as <paramref name="most"/>
        /// allows, and how many of each went in.</summary>
        public Snapshot WithEvents(Snapshot snapshot, int most, out int impacts, out int senses)
        {
            // At most 64 impacts and MaxKit senses go in one snapshot, whatever the budget.
            impacts = Math.Min(Math.Min(_impacts.Count, most), 64);
            senses = Math.Min(Math.Min(_senses.Count, most), MaxKit);
            // The sequence numbers let the client tell which events it already has, so repeats in
            // later snapshots can be told apart.
            return snapshot with
            {
                Impacts = impacts == 0 ? null : _impacts.Take(impacts).ToArray(),
                Senses = senses == 0 ? null : _senses.Take(senses).ToArray(),
                ImpactSequence = _impactBase,
                SenseSequence = _senseBase,
            };
        }

        public void NoteSent(long tick, int impacts, int senses)
        {
            // Stores where each queue will end once this snapshot is acknowledged, as absolute
            // sequence numbers. Only the latest 256 ticks are kept.
            _sent[tick] = (_impactBase + (uint)impacts, _senseBase + (uint)senses);
            while (_sent.Count > 256)
                _sent.Remove(_sent.Keys.First());
        }

        /// <summary>Drop the events the snapshot of that tick carried.</summary>
        public void Acknowledge(long tick)
        {
            if (!_sent.TryGetValue(tick, out (uint Impacts, uint Senses) ends))
                return;
            Drop(_impacts, ref _impactBase, ends.Impacts);
            Drop(_senses, ref _senseBase, ends.Senses);
            // Ticks up to the one acknowledged are dropped, since their events are covered by it.
            while (_sent.Count > 0 && _sent.Keys.First() <= tick)
                _sent.Remove(_sent.Keys.First());
        }

        private static void Add<T>(List<T> waiting, T[]? events, ref uint first)
        {
            if (events is null)
                return;
            waiting.AddRange(events);
            // At most 512 events wait per queue. The oldest are dropped and the base moves
            // forward, so sequence numbers stay right.
            if (waiting.Count > MostWaiting)
            {
                int over = waiting.Count - MostWaiting;
                waiting.RemoveRange(0, over);
                first += (uint)over;
            }
        }

        private static void Drop<T>(List<T> waiting, ref uint first, uint end)
        {
            // The difference is taken in uint, so it stays right when sequence numbers wrap. It is
            // clamped so an ack cannot remove more than is waiting.
            int count = Math.Clamp((int)(end - first), 0, waiting.Count);
            waiting.RemoveRange(0, count);
            first += (uint)count;
        }
    }

    /// <summary>The file list offered to one player, and what they asked for of it.</summary>
    private sealed class FileSend
    {
        public FileSend(SessionFileList list)
        {
            List = list;
            Asks = new int[list.Files.Count];
        }

        public SessionFileList List { get; }
        public int[] Asks { get; }
        public Queue<int> Wanted { get; } = new();
        public byte[]? Data { get; set; }
        public long Offset { get; set; }
    }
}
