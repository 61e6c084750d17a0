using FentaTec.Game.Multiplayer.Modes;
using FentaTec.Net;
using FentaTec.Net.Identity;

namespace FentaTec.Game.Multiplayer;

public sealed class ClientSession
{
    /// <summary>How many outgoing inputs are kept for sending again.</summary>
    const int KeptCommands = 64;
    readonly NetClient _net;
    readonly UserCommandCodec _codec;
    readonly BitWriter _writer = new();
    readonly List<UserCommand> _sent = new();
    long _newestReceived = -1;
    readonly Dictionary<long, Snapshot[]> _parts = new();
    readonly IPlayerIdentity? _identity;
    readonly ulong _protocolId;
    byte[]? _challenge;
    Task<byte[]>? _signing;
    string? _travel;
    string? _going;
    byte _goingId;
    readonly List<ChatLine> _heard = new();
    readonly List<WorldMark> _marked = new();
    readonly List<VoicePacket> _voices = new();
    readonly List<CombatNote> _combat = new();
    int _levelResets;
    readonly List<(string Name, int Amount)> _given = new();
    readonly List<(bool Replace, IReadOnlyList<(string Name, int Amount)> Give)> _kits = new();
    readonly List<string> _rconAnswers = new();
    SessionFileList? _fileList;
    readonly List<FilePiece> _filePieces = new();
    bool _levelTaken;
    long? _lastSentTick;
    readonly List<ReplicatedImpact> _impacts = new();
    readonly List<ReplicatedSense> _senses = new();

    public ClientSession(NetClient net, int channelCount, IPlayerIdentity? identity = null, ulong protocolId = 0)
    {
        _net = net ?? throw new ArgumentNullException(nameof(net));
        _codec = new UserCommandCodec(channelCount);
        // An identity is on by default where the platform provides one: it's what lets the server remember a character.
        identity ??= PlayerIdentities.Default ?? (EcdsaPlayerIdentity.IsSupported ? EcdsaPlayerIdentity.CreateEphemeral() : null);
        _identity = identity;
        _protocolId = protocolId;
    }

    /// <summary>The entity the server says this client is driving, if a welcome has arrived.</summary>
    public int? EntityId { get; private set; }

    /// <summary>The server's simulation rate, as given in its welcome.</summary>
    public int TickRate { get; private set; }

    /// <summary>The map the server is running.</summary>
    public string? Map { get; private set; }

    /// <summary>The game mode the server reported in its welcome.</summary>
    public string? ServerMode { get; private set; }

    /// <summary>Asks for the current map to be loaded again.</summary>
    public void ReloadMap()
    {
        // An empty or missing map queues nothing.
        if (Map is { Length: > 0 } map) _travel = map;
    }

    /// <summary>Which level load the server is on; snapshots from any other are ignored.</summary>
    public byte Epoch { get; private set; }

    /// <summary>Whether the server has announced a level change and is waiting for this client to be ready.</summary>
    public bool WaitingForServer => _going is not null;

    /// <summary>Set when the server changed level without announcing it first, until the client has caught up.</summary>
    public bool Behind { get; private set; }

    public void Arrived() => Behind = false;

    /// <summary>Tells the server the announced level has been loaded.</summary>
    public void ReportReady()
    {
        // Readiness is reported only while an announced level change is pending, and it carries
        // that announcement's id.
        if (_going is null) return;
        _writer.Reset();
        _writer.WriteBits((uint)SessionMessage.Ready, 8);
        _writer.WriteBits(_goingId, 8);
        _net.Send(NetChannel.Reliable, _writer.AsSpan());
    }

    public void Speak(ReadOnlySpan<byte> packet)
    {
        _writer.Reset();
        SessionTalk.WriteVoice(_writer, -1, packet);
        _net.Send(NetChannel.Unreliable, _writer.AsSpan());
    }

    public IReadOnlyList<VoicePacket> TakeVoices()
    {
        VoicePacket[] voices = _voices.ToArray();
        _voices.Clear();
        return voices;
    }

    public void Say(string text, bool team = false)
    {
        _writer.Reset();
        SessionTalk.WriteChat(_writer, -1, text, team ? ChatKind.Team : ChatKind.All);
        _net.Send(NetChannel.Reliable, _writer.AsSpan());
    }

    public IReadOnlyList<CombatNote> TakeCombat()
    {
        // An empty list returns a shared empty array without copying.
        if (_combat.Count == 0) return Array.Empty<CombatNote>();
        CombatNote[] notes = _combat.ToArray();
        _combat.Clear();
        return notes;
    }

    public IReadOnlyList<(bool Replace, IReadOnlyList<(string Name, int Amount)> Give)> TakeKits()
    {
        if (_kits.Count == 0) return Array.Empty<(bool Replace, IReadOnlyList<(string Name, int Amount)> Give)>();
        (bool Replace, IReadOnlyList<(string Name, int Amount)> Give)[] kits = _kits.ToArray();
        _kits.Clear();
        return kits;
    }

    /// <summary>How many items the server has handed to this player.</summary>
    public int OwnHandedOver { get; private set; }

    public IReadOnlyList<(string Name, int Amount)> TakeGiven()
    {
        if (_given.Count == 0) return Array.Empty<(string Name, int Amount)>();
        (string Name, int Amount)[] given = _given.ToArray();
        _given.Clear();
        return given;
    }

    /// <summary>Whether the server has reset the level since the last call.</summary>
    public bool TakeLevelReset()
    {
        bool reset = _levelResets > 0;
        _levelResets = 0;
        return reset;
    }

    /// <summary>When the use key started being held, or null while it is up.</summary>
    public double? UseHeldSince { get; private set; }

    public bool? BombInHand { get; private set; }

    public void NoteUse(bool held, double now, bool? bombInHand = null)
    {
        // The first press time is kept while the key stays down. It is reset only on release.
        UseHeldSince = held ? UseHeldSince ?? now : null;
        BombInHand = bombInHand;
    }

    public void SendRcon(string password, string command)
    {
        _writer.Reset();
        _writer.WriteBits((uint)SessionMessage.Rcon, 8);
        // The password and the command are written with length caps of 64 and 256.
        _writer.WriteString(password ?? string.Empty, 64);
        _writer.WriteString(command ?? string.Empty, 256);
        _net.Send(NetChannel.Reliable, _writer.AsSpan());
    }

    public IReadOnlyList<string> TakeRconAnswers()
    {
        string[] answers = _rconAnswers.ToArray();
        _rconAnswers.Clear();
        return answers;
    }

    public SessionFileList? TakeFileList()
    {
        SessionFileList? list = _fileList;
        _fileList = null;
        return list;
    }

    public IReadOnlyList<FilePiece> TakeFilePieces()
    {
        FilePiece[] pieces = _filePieces.ToArray();
        _filePieces.Clear();
        return pieces;
    }

    /// <summary>Asks the server for the listed files of a map.</summary>
    public void WantFiles(string map, IReadOnlyCollection<int> indices)
    {
        ArgumentNullException.ThrowIfNull(map);
        ArgumentNullException.ThrowIfNull(indices);
        _writer.Reset();
        _writer.WriteBits((uint)SessionMessage.FileWant, 8);
        _writer.WriteString(map, 64);
        _writer.WriteVarUInt((uint)indices.Count);
        foreach (int index in indices) _writer.WriteVarUInt((uint)index);
        _net.Send(NetChannel.Reliable, _writer.AsSpan());
    }

    public void Mark(Int3 position)
    {
        _writer.Reset();
        SessionTalk.WriteMark(_writer, -1, position);
        _net.Send(NetChannel.Reliable, _writer.AsSpan());
    }

    public IReadOnlyList<ChatLine> TakeChat()
    {
        ChatLine[] lines = _heard.ToArray();
        _heard.Clear();
        return lines;
    }

    public IReadOnlyList<WorldMark> TakeMarks()
    {
        WorldMark[] marks = _marked.ToArray();
        _marked.Clear();
        return marks;
    }

    /// <summary>The map to load next, handed out once.</summary>
    public string? TakeTravel()
    {
        string? travel = _travel;
        _travel = null;
        return travel;
    }

    /// <summary>Paces behind server time, so the playback delay is never earned by running out of snapshots.</summary>
    public TickClockSync? Clock { get; private set; }

    /// <summary>Joined snapshots from other people and their bots, interpolated between at draw time.</summary>
    public SnapshotInterpolator Remote { get; } = new(32);

    /// <summary>Most recent authoritative state, already joined back into whole snapshots.</summary>
    public Snapshot? Latest { get; private set; }

    /// <summary>Who is in the game right now, as the server last reported it.</summary>
    public Scoreboard? Scoreboard { get; private set; }

    /// <summary>Kills and joins seen recently, fading out of the HUD.</summary>
    public KillFeed Feed { get; } = new();

    /// <summary>How the round stands.</summary>
    public MatchState? MatchState { get; private set; }

    /// <summary>The finished round's votes, until the server lets the next one begin.</summary>
    public NextMapVote? MapVote { get; private set; }

    /// <summary>When the newest state arrived, in the same clock the screen's own runs on.</summary>
    public double MatchStateAt { get; private set; }

    /// <summary>The level-building programme, if the server has sent one.</summary>
    public byte[]? Level { get; private set; }

    /// <summary>Whether the current programme has already been handed out.</summary>
    public bool LevelTaken => _levelTaken;

    /// <summary>The programme to run, handed out at most once.</summary>
    public byte[]? TakeLevel()
    {
        if (_levelTaken || Level is null) return null;
        _levelTaken = true;
        return Level;
    }

    /// <summary>Set once the server ends the session. The client game quits to the menu on this.</summary>
    public string? EndReason { get; private set; }

    /// <summary>How many of the newest commands each command packet repeats at least.</summary>
    public int CommandRedundancy { get; set; } = 3;

    /// <summary>Most recent outgoing inputs, oldest first, still to be sent again.</summary>
    public IReadOnlyList<UserCommand> SentCommands => _sent;

    /// <summary>The newest tick the server reports having run this client's commands up to.</summary>
    public long LastRunCommandTick { get; private set; } = long.MinValue;

    /// <summary>How far, in ticks, the server says its cursor is running ahead of what this client has applied.</summary>
    public int CommandLead { get; private set; }

    /// <summary>The unconfirmed inputs since the newest reported state, and what that state should have been good for.</summary>
    public PredictionReconciler Reconciler { get; private set; } = new();

    /// <summary>Server snapshots that did not arrive whole, or arrived too late to matter.</summary>
    public long DroppedSnapshots { get; private set; }

    /// <summary>Packets received carrying part of a snapshot.</summary>
    public long SnapshotPartsReceived { get; private set; }

    /// <summary>Snapshots joined back together.</summary>
    public long SnapshotsAssembled { get; private set; }

    /// <summary>Snapshot bytes received, so the HUD can report a bandwidth figure.</summary>
    public long SnapshotBytesReceived { get; private set; }

    /// <summary>Recently joined states, so a packet with no explicit baseline can be decoded against one the client already has.</summary>
    SnapshotHistory Received { get; } = new(64);

    public void Connect(NetAddress server, JoinRequest request, double now)
    {
        ArgumentNullException.ThrowIfNull(request);
        EndReason = null;
        _net.Connect(server, request.Encode(), now);
    }

    /// <summary>Carries on with a handshake that is waiting it out, without touching the packets already received this frame. <paramref name="now"/> is the clock the rest of the client runs on.</summary>
    public void Poll(double now) => _net.Update(now);

    /// <summary>Which tick the drawn world is showing, if the client lets each animation say rather than snapping to the command tick.</summary>
    public double? DrawnTick { get; set; }

    /// <summary>Every replicated message that has arrived since the last <see cref="Receive"/>, kept so a recording can rewind through them. Nothing is kept if no recording is running.</summary>
    public DemoRecording? Recording { get; set; }

    public void Receive(double now)
    {
        _net.Update(now);
        while (_net.TryReceive(out NetEvent e))
        {
            if (e.Kind is NetEventKind.Disconnected or NetEventKind.Rejected)
            {
                EndReason = e.Reason;
                EntityId = null;
                // A disconnect keeps reading the queued events, so messages after it in the same
                // frame are still handled.
                continue;
            }
            if (e.Kind != NetEventKind.Message || e.Message.Data.Length == 0) continue;
            Recording?.Add(now, e.Message.Channel, e.Message.Data);
            Read(e.Message.Data, now);
        }
        // The proof is tried after all messages are read, so a challenge that arrived this frame
        // is answered in the same frame if the signing is already done.
        Prove();
    }

    /// <summary>
    /// Answers the server's challenge, once the identity behind it is ready to sign.
    /// The answer proves only a private key, but on a server with an identity store it is the difference between being stateless and remembering who played last.
    /// </summary>
    void Prove()
    {
        byte[]? challenge = _challenge;
        if (challenge is null) return;
        // With no identity, or a signing that failed, an empty answer is sent rather than none.
        if (_identity is null || _signing is { IsCompleted: true, IsCompletedSuccessfully: false })
        {
            SendProof([], []);
            return;
        }
        // The proof covers the server's channel binding too, where there is one: the binding is per connection, so that is what keeps this answer from working on another.
        if (_signing is null && _identity.IsReady)
            _signing = _identity.SignAsync(PlayerIdentities.ProofOf(_protocolId, challenge, _net.Connection?.ChannelBinding ?? []));
        if (_signing is { IsCompletedSuccessfully: true } signing)
            SendProof(_identity.PublicKey, signing.Result);
    }

    void SendProof(byte[] key, byte[] signature)
    {
        // The challenge is cleared before sending, so each challenge is answered once.
        _challenge = null;
        _signing = null;
        _writer.Reset();
        _writer.WriteBits((uint)SessionMessage.Proof, 8);
        _writer.WriteVarUInt((uint)key.Length);
        foreach (byte b in key) _writer.WriteBits(b, 8);
        _writer.WriteVarUInt((uint)signature.Length);
        foreach (byte b in signature) _writer.WriteBits(b, 8);
        _net.Send(NetChannel.Reliable, _writer.AsSpan());
    }

    /// <summary>How many commands have gone unsent because the connection still had too much waiting, kept so the HUD can show it.</summary>
    public long CommandPacketsHeld { get; private set; }

    /// <summary>Records this frame's inputs and sends them, together with recent ones, so a dropped command costs nothing.</summary>
    /// <returns>The tick this command is stamped with, or null if the clock or the connection is not up yet.</returns>
    public long? SendCommand(ReadOnlySpan<float> channels, double now)
    {
        TickClockSync? clock = Clock;
        NetConnection? connection = _net.Connection;
        if (clock is not { HasSample: true } || connection is null) return null;

        // Anchored to the last one rather than re-sampled every frame, because the clock's local time keeps moving while the smoothing catches up, and each tick must be stamped exactly once.
        long tick = _sent.Count > 0 ? _sent[^1].Tick + 1 : clock.CommandTick(now, connection.Statistics.RoundTripTime);
        // Where the draw is rather than where the measured clock says the server is by now, because a camera being animated runs behind that figure.
        double drawn = DrawnTick ?? clock.InterpolationTick(now);
        long drawnTick = (long)Math.Floor(drawn);
        Keep(new UserCommand(tick, [.. channels], drawnTick, (float)(drawn - drawnTick)));
        // The connection still has too much waiting, so this command is only kept and goes out with a later packet.
        if (connection.Backlog > 512) { CommandPacketsHeld++; return tick; }
        // How many ticks are still to be put in the next packet, so no gap is left: the server applies them in order, so a hole would stall it until the missing packet turned up.
        long overdue = _lastSentTick is { } p ? tick - p : 1;
        // The count is kept between 1 and 8 whatever the redundancy or the gap, so a long stall
        // never makes a packet of unbounded size.
        int take = (int)Math.Clamp(Math.Max(CommandRedundancy, overdue), 1, 8);
        // Walks back from the newest over consecutive ticks, up to the number to take.
        int from = _sent.Count - 1;
        while (from > 0 && _sent.Count - from < take && _sent[from - 1].Tick == _sent[from].Tick - 1) from--;
        _writer.Reset();
        _writer.WriteBits((uint)SessionMessage.Commands, 8);
        _writer.WriteBits(Epoch, 8);
        // The 64-bit newest tick goes out as two 32-bit halves, low half first. Before any
        // snapshot it is -1, which goes out as all ones in both halves.
        _writer.WriteBits((uint)_newestReceived, 32);
        _writer.WriteBits((uint)(_newestReceived >> 32), 32);
        _codec.Write(_writer, _sent.ToArray().AsSpan(from), _newestReceived);
        _net.Send(NetChannel.Sequenced, _writer.AsSpan());
        // This is set only when a packet really goes out, so commands held back by the backlog
        // count as overdue next time.
        _lastSentTick = tick;
        return tick;
    }

    /// <summary>Puts this frame's datagrams on the wire, so a burst of sends costs one packet rather than one each.</summary>
    public void Flush(double now) => _net.Flush(now);

    /// <summary>Throws away everything tied to the world that has just been replaced, and starts the pacing clock again.</summary>
    void ForgetLevel()
    {
        _sent.Clear();
        _lastSentTick = null;
        _parts.Clear();
        _newestReceived = -1;
        Received.Clear();
        Remote.Clear();
        Latest = null;
        Level = null;
        ForgetEvents();
        _levelTaken = false;
        LastRunCommandTick = long.MinValue;
        CommandLead = 0;
        Reconciler = new PredictionReconciler();
        // The clock is rebuilt with at least one tick per second, so a zero tick rate cannot
        // divide the pacing by zero.
        Clock = new TickClockSync(Math.Max(1, TickRate));
    }

    /// <summary>Hands over the newest state, and clears its impacts and senses afterwards so each of those is handed to the game only once.</summary>
    public Snapshot? TakeLatest()
    {
        Snapshot? taken = Latest;
        if (taken is not null && (_impacts.Count > 0 || _senses.Count > 0))
        {
            _impacts.Clear();
            _senses.Clear();
            // The snapshot is copied without its events and not changed in place, so a caller
            // holding the earlier one keeps its lists.
            Latest = taken with { Impacts = null, Senses = null };
        }
        return taken;
    }

    /// <summary>The model is rebuilt from nothing when the level changes, so anything still being added to it has to stop too, or the build's last count would name drawn events that no longer exist.</summary>
    void ForgetEvents()
    {
        _impacts.Clear();
        _senses.Clear();
        _impactsTaken = 0;
        _sensesTaken = 0;
    }

    const int MostEventsWaiting = 512;
    const int MostTicksGathering = 8;

    /// <summary>Takes from one snapshot's list only the entries the client has not taken yet, each list being numbered from the snapshot's own sequence.</summary>
    static void Gather<T>(T[]? events, uint first, ref uint taken, List<T> waiting)
    {
        for (int i = 0; i < (events?.Length ?? 0); i++)
        {
            uint sequence = first + (uint)i;
            // Serial-number comparison: the difference is read as signed, so an entry counts as
            // new while it lies less than 2^31 ahead of the cursor, and this keeps working after
            // the sequence wraps past uint.MaxValue. For example, with taken at 4294967295 and an
            // entry at 0, 0 - 4294967295 wraps to 1 and the entry is taken.
            if (unchecked((int)(sequence - taken)) >= 0)
            {
                waiting.Add(events![i]);
                // The cursor only moves forward, so an entry already handed over in an earlier
                // snapshot's overlapping list is never added twice.
                taken = sequence + 1;
            }
        }
        // Only the newest 512 are kept if the game stops taking them, so a stalled consumer cannot
        // grow the list without limit.
        if (waiting.Count > MostEventsWaiting) waiting.RemoveRange(0, waiting.Count - MostEventsWaiting);
    }

    /// <summary>Kept oldest first for the server, which walks its table forward and needs there to be no holes, with the newest carried on every packet.</summary>
    void Keep(UserCommand command)
    {
        _sent.Add(command);
        // Only the newest 64 are kept. The oldest is dropped first, so the list stays in order.
        if (_sent.Count > KeptCommands) _sent.RemoveAt(0);
    }

    /// <summary>Waits for every piece before handing a state on, where there is more than one, and returns null until then.</summary>
    Snapshot? Assemble(Snapshot piece, int part, int parts)
    {
        if (parts == 1) return piece;
        // A piece of a snapshot that is no newer than anything already used serves nobody, and keeping it would only grow the waiting list.
        if (piece.Tick <= _newestReceived) return null;
        // If the stored array has a different part count for the same tick, it is replaced, so
        // pieces from different splittings of that tick are never mixed.
        if (!_parts.TryGetValue(piece.Tick, out Snapshot[]? got) || got.Length != parts)
        {
            got = new Snapshot[parts];
            _parts[piece.Tick] = got;
            while (_parts.Count > MostTicksGathering) _parts.Remove(_parts.Keys.Min());
        }
        got[part] = piece;
        // Every slot has to be filled. A repeated part only overwrites its own slot and does not
        // complete anything.
        if (got.Any(p => p is null)) return null;
        _parts.Remove(piece.Tick);
        // Anything older than the snapshot now in hand can never matter, so its waiting pieces are freed rather than kept until the count happens to fill up.
        foreach (long tick in _parts.Keys.Where(t => t < piece.Tick).ToArray()) _parts.Remove(tick);
        // The humans are joined from every piece; everything else comes from the first one.
        Snapshot head = got[0];
        // All the fields besides the humans come from part 0. The event sequences of later parts
        // are ignored.
        return new Snapshot(piece.Tick,
            [.. got.SelectMany(p => p!.Humans)],
            head.Doors,
            head.Impacts,
            head.Senses,
            head.Lifts,
            head.Cameras,
            head.Wrecks,
            head.Projectiles,
            head.Tasks,
            head.ImpactSequence,
            head.SenseSequence);
    }

    uint _impactsTaken;
    uint _sensesTaken;

    void Read(byte[] data, double now)
    {
        BitReader reader = new(data);
        var message = (SessionMessage)reader.ReadBits(8);
        switch (message)
        {
            case SessionMessage.Prove:
            {
                byte[] nonce = new byte[16];
                for (int i = 0; i < nonce.Length; i++) nonce[i] = (byte)reader.ReadBits(8);
                // A truncated challenge is ignored, so no proof is made over a half-read nonce.
                if (reader.IsOverflowed) return;
                _challenge = nonce;
                // A fresh challenge discards any signing still running for the previous one.
                _signing = null;
                break;
            }
            case SessionMessage.Welcome:
                EntityId = (int)reader.ReadVarUInt();
                TickRate = (int)reader.ReadVarUInt();
                Map = reader.ReadString(64);
                Epoch = (byte)reader.ReadBits(8);
                ServerMode = reader.ReadString(16);
                // The event cursors are reset along with the clock. Otherwise a new server's
                // sequences, which may start low, would be treated as already taken.
                ForgetEvents();
                _sent.Clear();
                _lastSentTick = null;
                _parts.Clear();
                _newestReceived = -1;
                Clock = new TickClockSync(Math.Max(1, TickRate));
                break;
            case SessionMessage.Chat:
                if (SessionTalk.ReadChat(ref reader) is not ChatLine heard) return;
                _heard.Add(heard);
                break;
            case SessionMessage.Mark:
                if (SessionTalk.ReadMark(ref reader) is not WorldMark marked) return;
                _marked.Add(marked);
                break;
            case SessionMessage.Voice:
                if (SessionTalk.ReadVoice(ref reader) is not VoicePacket voice) return;
                _voices.Add(voice);
                break;
            case SessionMessage.Going:
            {
                _goingId = (byte)reader.ReadBits(8);
                string to = reader.ReadString(64);
                if (reader.IsOverflowed) return;
                // Nothing is recorded unless the whole message was read, so a truncated
                // announcement does not leave the client waiting.
                _going = to;
                _travel = to;
                break;
            }
            case SessionMessage.Travel:
                Epoch = (byte)reader.ReadBits(8);
                EntityId = (int)reader.ReadVarUInt();
                Map = reader.ReadString(64);
                // This must run after the epoch and map are read, because it rebuilds the clock
                // from TickRate and drops every snapshot tied to the old level.
                ForgetLevel();
                // If the level change matches the one announced, it only ends the wait. If nothing
                // was announced, the map is queued and the client is marked as behind until
                // Arrived is called.
                if (_going == Map) _going = null; else { _going = null; _travel = Map; Behind = true; }
                break;
            case SessionMessage.Scoreboard:
                Scoreboard = Scoreboard.Read(ref reader) ?? Scoreboard;
                break;
            case SessionMessage.LevelReset:
                _levelResets++;
                break;
            case SessionMessage.Given:
            {
                string name = reader.ReadString(64);
                int amount = (int)reader.ReadVarUInt();
                // Grants are capped at 32 waiting. Any beyond that are dropped and not counted in
                // OwnHandedOver.
                if (reader.IsOverflowed || _given.Count >= 32) return;
                _given.Add((name, amount));
                OwnHandedOver++;
                break;
            }
            case SessionMessage.Kit:
            {
                bool replace = reader.ReadBool();
                // At most 32 entries are read. With a larger stated count the rest of the message
                // is left unread.
                int count = (int)Math.Min(reader.ReadVarUInt(), 32);
                var give = new List<(string Name, int Amount)>(count);
                for (int i = 0; i < count; i++) give.Add((reader.ReadString(64), (int)reader.ReadVarUInt()));
                if (reader.IsOverflowed || _kits.Count >= 8) return;
                _kits.Add((replace, give));
                break;
            }
            case SessionMessage.Combat:
                if (CombatNote.Read(ref reader) is not CombatNote note) return;
                _combat.Add(note);
                // The same limit of 64 used for commands caps the waiting combat notes, and the
                // oldest is dropped first.
                if (_combat.Count > KeptCommands) _combat.RemoveAt(0);
                break;
            case SessionMessage.Files:
                if (SessionFileList.Read(ref reader) is not SessionFileList files) return;
                _fileList = files;
                break;
            case SessionMessage.FilePart:
            {
                string name = reader.ReadString(64);
                int index = (int)reader.ReadVarUInt();
                long offset = (long)reader.ReadVarUInt();
                byte[] bytes = reader.ReadBytes(8192);
                // At most 4096 file pieces are held until taken. A piece that arrives with the
                // list full is dropped.
                if (reader.IsOverflowed || _filePieces.Count >= 4096) return;
                _filePieces.Add(new FilePiece(name, index, offset, bytes));
                break;
            }
            case SessionMessage.Rcon:
            {
                int count = (int)reader.ReadBits(8);
                for (int i = 0; i < count && !reader.IsOverflowed; i++) _rconAnswers.Add(reader.ReadString(200));
                break;
            }
            case SessionMessage.KillNote:
                FentaTec.Game.Multiplayer.Modes.KillNote kill = FentaTec.Game.Multiplayer.Modes.KillNote.Read(ref reader);
                if (reader.IsOverflowed) return;
                Feed.Add(kill, now);
                break;
            case SessionMessage.MapVote:
                FentaTec.Game.Multiplayer.Modes.NextMapVote? votes = FentaTec.Game.Multiplayer.Modes.NextMapVote.Read(ref reader);
                if (reader.IsOverflowed) return;
                MapVote = votes;
                break;
            case SessionMessage.MatchState:
                FentaTec.Game.Multiplayer.Modes.MatchState? state = FentaTec.Game.Multiplayer.Modes.MatchFlow.Read(ref reader);
                if (reader.IsOverflowed) return;
                MatchState = state;
                MatchStateAt = now;
                break;
            case SessionMessage.Level:
            {
                uint count = reader.ReadVarUInt();
                // A programme longer than 262144 bytes is refused before anything is allocated.
                if (count > 262144) return;
                byte[] bytes = new byte[count];
                for (int i = 0; i < bytes.Length; i++) bytes[i] = (byte)reader.ReadBits(8);
                if (reader.IsOverflowed) return;
                Level = bytes;
                // A newly received programme can be handed out again even if an earlier one was
                // already taken.
                _levelTaken = false;
                break;
            }
            case SessionMessage.Snapshot:
                // Snapshots are ignored entirely until a welcome has created the clock.
                if (Clock is not { } sampled) break;
                int part = (int)reader.ReadBits(8);
                int parts = (int)reader.ReadBits(8);
                // The epoch is checked before decoding, so a snapshot from the level just left
                // never reaches the baseline history or the interpolator.
                if (reader.ReadBits(8) != Epoch) return;
                // A failed decode, a zero part count or a part index past the count is only
                // counted as dropped. Nothing else is touched.
                if (!SnapshotCodec.Read(ref reader, Received.Get, out Snapshot piece) || piece is null || parts < 1 || part >= parts)
                { DroppedSnapshots++; return; }
                long start = reader.ReadBits(32) | ((long)reader.ReadBits(32) << 32);
                short lead = (short)(ushort)reader.ReadBits(16);
                SnapshotPartsReceived++;
                SnapshotBytesReceived += data.Length;
                Snapshot? snapshot = Assemble(piece, part, parts);
                if (snapshot is null) break;
                SnapshotsAssembled++;
                Received.Add(snapshot);
                Remote.Add(snapshot);
                // Older assembled snapshots still go into the history and the interpolator, but
                // they never move Latest, the event cursors, the clock or the command report
                // backwards.
                if (snapshot.Tick > _newestReceived)
                {
                    _newestReceived = snapshot.Tick;
                    Gather(snapshot.Impacts, snapshot.ImpactSequence, ref _impactsTaken, _impacts);
                    Gather(snapshot.Senses, snapshot.SenseSequence, ref _sensesTaken, _senses);
                    // Latest carries every impact and sense gathered since the game last took
                    // them, not just this snapshot's own. TakeLatest clears them afterwards.
                    Latest = snapshot with { Impacts = _impacts.Count == 0 ? null : _impacts.ToArray(), Senses = _senses.Count == 0 ? null : _senses.ToArray() };
                    // If the trailing fields ran past the end of the packet, the run tick goes
                    // back to unknown and is not trusted.
                    LastRunCommandTick = reader.IsOverflowed ? long.MinValue : start;
                    sampled.AddSample(snapshot.Tick, now, _net.Connection?.Statistics.RoundTripTime ?? 0);
                    // The server sends the smallest short when the gap is too large to state, so that value leaves the lead as it was.
                    if (!reader.IsOverflowed && lead != short.MinValue) CommandLead = lead;
                }
                break;
        }
    }
}
