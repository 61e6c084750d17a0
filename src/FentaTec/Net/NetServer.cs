using System.Buffers.Binary;
using System.Globalization;
using System.Runtime.InteropServices;
using System.Security.Cryptography;

namespace FentaTec.Net;

/// <summary>
/// A server with a bounded table of client slots. Like <see cref="NetClient"/> it pulls events
/// with <see cref="TryReceive"/> and releases packets only at <see cref="Flush"/>.
/// </summary>
/// <remarks>
/// <para><b>Connecting</b> is the questioned part of the protocol, because a UDP source address is not
/// proof of reachability. The protections here are: a request is answered with a challenge, never
/// accepted outright, so a spoofed source cannot take a slot and an address that cannot receive never
/// becomes a peer; the challenge token is derived from a server secret, the requesting address, the
/// client's nonce and a ten-second time bucket, so a recorded request is inert once the bucket has
/// rolled and a fake one can be rejected without storage; challenges and small out-of-band answers are
/// charged against a global byte budget, which caps this server's useful contribution to a reflection
/// at the budget however many requests arrive; requests from sources without a slot are charged
/// against a request guard, and in-band packets from connected clients against a per-client guard; a
/// client that repeats its request under the same nonce is answered again rather than consuming a
/// second slot — the behaviour that makes a lost answer recoverable.</para>
///
/// <para><b>Encryption</b>: the server holds one key per process and returns its public half with the
/// challenge; a client that asked for sealing sends its own public key in the challenge response, and
/// the two derive the session cipher independently. The response's payload must open under that
/// cipher before the admission callback sees it.</para>
/// </remarks>
public sealed class NetServer : IDisposable
{
    // Challenges are re-derived rather than stored, so the bucket has to stay the same for at least as
    // long as one is usable: this length is the window a client has to answer one.
    private const double ChallengeBucket = 10;

    private readonly INetTransport _transport;
    private readonly NetServerOptions _options;
    private readonly Peer?[] _peers;
    private readonly Dictionary<NetAddress, int> _byAddress = [];
    private readonly Queue<NetEvent> _events = [];
    private readonly byte[] _receiveBuffer;
    private readonly byte[] _sendBuffer = new byte[1200];
    private readonly List<NetMessage> _messages = [];
    private readonly FloodGuard _requests;
    private readonly FloodGuard _clientPackets;
    private readonly TokenBucket _unconnectedBytes;
    private readonly ulong _key0;
    private readonly ulong _key1;
    private readonly ECDiffieHellman? _sealKey;
    private readonly byte[] _sealPublic = new byte[PacketCipher.PublicKeySize];

    /// <summary>Creates a server listening on <paramref name="transport"/>.</summary>
    public NetServer(INetTransport transport, NetServerOptions options)
    {
        ArgumentNullException.ThrowIfNull(transport);
        ArgumentNullException.ThrowIfNull(options);
        ArgumentOutOfRangeException.ThrowIfLessThan(options.MaxClients, 1);

        _transport = transport;
        _options = options;
        _peers = new Peer?[options.MaxClients];
        // The receive buffer is at least 1200 bytes so a transport reporting a smaller limit still
        // fits every packet this server builds.
        _receiveBuffer = new byte[Math.Max(transport.MaxDatagramSize, 1200)];
        // Up to 8192 distinct unknown sources are tracked by the request guard; the burst lets a
        // client retry a lost request a few times before being refused.
        _requests = new FloodGuard(options.RequestsPerSecond, options.RequestBurst, 8192);
        // The per-client guard allows a burst of two seconds' worth of packets and tracks at least
        // 64 sources, or twice the slot count when that is larger.
        _clientPackets = new FloodGuard(options.ClientPacketsPerSecond, options.ClientPacketsPerSecond * 2,
            Math.Max(64, options.MaxClients * 2));
        // The byte budget's burst is at least eight full datagrams, or a quarter second of the
        // rate when that is larger, so a few honest answers still go out after a quiet spell.
        _unconnectedBytes = new TokenBucket(options.UnconnectedBytesPerSecond,
            Math.Max(1200 * 8, options.UnconnectedBytesPerSecond / 4));

        // The token secret is per process: a restart invalidates outstanding challenges, which is the
        // normal consequence of a restart and costs a reconnecting player one extra round trip.
        Span<byte> secret = stackalloc byte[16];
        RandomNumberGenerator.Fill(secret);
        _key0 = BinaryPrimitives.ReadUInt64LittleEndian(secret);
        _key1 = BinaryPrimitives.ReadUInt64LittleEndian(secret[8..]);

        // One long-lived key per process; the client's half of each exchange arrives in its
        // challenge response.
        if (PacketCipher.IsSupported)
        {
            _sealKey = PacketCipher.CreateKey();
            PacketCipher.WritePublicKey(_sealKey, _sealPublic);
        }
    }

    /// <summary>The address this server answers on.</summary>
    public NetAddress LocalAddress => _transport.LocalAddress;

    /// <summary>Connected clients.</summary>
    public int ClientCount => _byAddress.Count;

    /// <summary>The slot limit.</summary>
    public int MaxClients => _peers.Length;

    /// <summary>Connection requests dropped by the global rate limit.</summary>
    public long RequestsRefused => _requests.Refused;

    /// <summary>
    /// Out-of-band answers — challenges, rejections, info replies — withheld once the global
    /// unconnected byte budget was spent. A non-zero figure during an identifiable flood means the
    /// budget did its job: the spoofed victim of a reflection received nearly nothing even though the
    /// requests kept coming.
    /// </summary>
    public long AnswersWithheld { get; private set; }

    /// <summary>In-band packets from connected clients dropped by the per-client rate limit.</summary>
    public long ClientPacketsDropped => _clientPackets.Refused;

    /// <summary>True while a client holds <paramref name="peer"/>.</summary>
    public bool IsConnected(int peer) => (uint)peer < (uint)_peers.Length && _peers[peer] != null;

    /// <summary>The connection for a slot, or null.</summary>
    public NetConnection? GetConnection(int peer) => IsConnected(peer) ? _peers[peer]!.Connection : null;

    /// <summary>Receives packets while <paramref name="now"/> states the current time.</summary>
    public void Update(double now)
    {
        // Capped per update so a flood cannot keep this loop from returning and stall the timeout
        // sweep and the game tick.
        for (int received = 0; received < _options.MaxPacketsPerUpdate; received++)
        {
            if (!_transport.TryReceive(_receiveBuffer, out var source, out int length))
                break;

            var packet = _receiveBuffer.AsSpan(0, length);
            // Datagrams failing the CRC or seeded with another protocol id are dropped silently,
            // before any guard is charged.
            if (!PacketCodec.TryOpen(packet, _options.ProtocolId, out var kind))
                continue;

            Handle(kind, source, packet, now);
        }

        for (int i = 0; i < _peers.Length; i++)
        {
            var peer = _peers[i];
            // Timed-out peers are not told: the link is presumed dead, so a notice would be wasted
            // sends.
            if (peer != null && now - peer.Connection.LastReceiveTime > _options.Timeout)
                Drop(i, "timed out", notify: false);
        }
    }

    /// <summary>Takes the next event, if any. The message's span dies at the next pump or flush.</summary>
    public bool TryReceive(out NetEvent netEvent) => _events.TryDequeue(out netEvent);

    /// <summary>Sends a message to one client.</summary>
    public void Send(int peer, NetChannel channel, ReadOnlySpan<byte> data)
    {
        if (IsConnected(peer))
            _peers[peer]!.Connection.Send(channel, data);
    }

    /// <summary>Sends a message to every client.</summary>
    public void Broadcast(NetChannel channel, ReadOnlySpan<byte> data)
    {
        foreach (var peer in _peers)
            peer?.Connection.Send(channel, data);
    }

    /// <summary>Releases each client's packets for this tick.</summary>
    public void Flush(double now)
    {
        foreach (var peer in _peers)
            peer?.Connection.Flush(now);
    }

    /// <summary>Disconnects one client, telling it why.</summary>
    public void Disconnect(int peer, string reason)
    {
        if (IsConnected(peer))
            Drop(peer, reason, notify: true);
    }

    /// <inheritdoc />
    public void Dispose()
    {
        for (int i = 0; i < _peers.Length; i++)
        {
            if (_peers[i] != null)
                Drop(i, "server shut down", notify: true);
        }

        _sealKey?.Dispose();
        _transport.Dispose();
    }

    private void Handle(PacketKind kind, NetAddress source, ReadOnlySpan<byte> packet, double now)
    {
        // Byte 0 is the kind and bytes 1 to 4 the checksum, so every body starts at offset 5.
        const int offset = 5;

        // Requests from unknown sources are charged here, before the token is read: every one earns a
        // response, so the guard has to see them.
        bool spendable = kind is PacketKind.ConnectionRequest or PacketKind.ChallengeResponse
            or PacketKind.InfoRequest;
        if (spendable && FindPeer(source) is null && !_requests.TrySpend(source, now))
            return;

        // A connected client's in-band traffic is charged against its own rate, bounding what one
        // peer can make this server decode.
        if (kind == PacketKind.Payload && FindPeer(source) is not null
            && !_clientPackets.TrySpend(source, now))
            return;

        switch (kind)
        {
            case PacketKind.ConnectionRequest:
                // Requests must be padded to 256 bytes so a challenge is never larger than the
                // request that provoked it, keeping the reply from amplifying a spoofed source.
                if (packet.Length < 256)
                    break;
                var nonce = BinaryPrimitives.ReadUInt64LittleEndian(packet.Slice(offset));
                var existing = FindPeer(source);
                // A repeat under the same nonce from a seated address means our Accepted was lost;
                // a different nonce falls through and is challenged as a fresh connection.
                if (existing != null && existing.Nonce == nonce)
                {
                    SendAccepted(existing); // our answer was lost: repeat it rather than seating twice
                    break;
                }

                var requested = BinaryPrimitives.ReadUInt16LittleEndian(packet.Slice(offset + 8));
                if (requested != _options.ProtocolVersion)
                {
                    // Answered even though it is a request: a client of another version must learn why
                    // it was refused.
                    SendRejected(source, nonce,
                        string.Create(CultureInfo.InvariantCulture,
                            $"version mismatch: the server plays protocol {_options.ProtocolVersion}, this game {requested}"), now);
                    break;
                }

                // The offer is honoured only if this server holds a key: otherwise sealing advertises
                // one and then admits nothing.
                bool seal = _sealKey != null && (packet[offset + 10] & 1) != 0;
                // Example: at now = 37.2 the bucket is 3; the response check accepts buckets 3 and
                // 4's predecessor, so a challenge lives between ten and twenty seconds.
                ulong bucket = (ulong)Math.Floor(now / ChallengeBucket);
                // Layout: nonce, bucket, token as three 8-byte fields, then the server public key
                // only when sealing was offered and possible.
                var challenge = _sendBuffer.AsSpan(0, offset + 24 + (seal ? PacketCipher.PublicKeySize : 0));
                BinaryPrimitives.WriteUInt64LittleEndian(challenge.Slice(offset), nonce);
                BinaryPrimitives.WriteUInt64LittleEndian(challenge.Slice(offset + 8), bucket);
                BinaryPrimitives.WriteUInt64LittleEndian(challenge.Slice(offset + 16),
                    Token(source, nonce, bucket));
                if (seal)
                    _sealPublic.CopyTo(challenge.Slice(offset + 24));
                SendUnconnected(source, PacketKind.Challenge, challenge, now);
                break;

            case PacketKind.ChallengeResponse:
                if (packet.Length < offset + 24)
                    break;
                HandleChallengeResponse(source, packet, now);
                break;

            case PacketKind.Payload:
                if (packet.Length < offset + 14)
                    break;
                // Payloads from addresses without a slot are ignored without reply, so they cost
                // nothing beyond the checksum.
                if (!_byAddress.TryGetValue(source, out int slot))
                    break;
                var peer = _peers[slot];
                // A stolen salt is useful only to a source that can receive at the client's address,
                // which is the same condition as holding the ack itself.
                if (peer is null || BinaryPrimitives.ReadUInt32LittleEndian(packet.Slice(offset))
                        != peer.Connection.Salt)
                    break;
                _messages.Clear();
                // The message list is shared across packets and cleared first; spans inside it are
                // valid only until the next pump.
                peer.Connection.ReceivePayload(packet, now, _messages);
                foreach (var received in _messages)
                    _events.Enqueue(new NetEvent(NetEventKind.Message, slot, received, string.Empty, null));
                // A faulted connection is dropped after its good messages are queued, so the
                // Disconnected event follows them.
                if (peer.Connection.IsFaulted)
                    Drop(slot, "protocol error", notify: true);
                break;

            case PacketKind.Disconnect:
                if (packet.Length < offset + 4)
                    break;
                if (_byAddress.TryGetValue(source, out int leaving))
                {
                    var going = _peers[leaving];
                    if (going != null && going.Connection.TryReadDisconnect(packet, out var reason))
                        Drop(leaving, reason, notify: false);
                }
                break;

            case PacketKind.InfoRequest:
                if (packet.Length < offset + 8)
                    break;
                var info = _options.Info;
                if (info is null)
                    break;
                var answer = info(source); // declining means there is nothing honest to say
                // The answer must fit a 1200-byte datagram alongside the header and the echoed 8
                // bytes; a larger answer is dropped, not truncated.
                if (answer is null || answer.Length > 1200 - offset - 8)
                    break;
                var reply = _sendBuffer.AsSpan(0, offset + 8 + answer.Length);
                packet.Slice(offset, 8).CopyTo(reply.Slice(offset)); // echoed so the asker matches it
                answer.CopyTo(reply.Slice(offset + 8));
                SendUnconnected(source, PacketKind.InfoResponse, reply, now);
                break;
        }
    }

    private void HandleChallengeResponse(NetAddress source, ReadOnlySpan<byte> packet, double now)
    {
        const int offset = 5;
        var nonce = BinaryPrimitives.ReadUInt64LittleEndian(packet.Slice(offset));
        var bucket = BinaryPrimitives.ReadUInt64LittleEndian(packet.Slice(offset + 8));
        var token = BinaryPrimitives.ReadUInt64LittleEndian(packet.Slice(offset + 16));
        ulong currentBucket = (ulong)Math.Floor(now / ChallengeBucket);
        // Unsigned subtraction: a bucket from the future wraps to a huge difference and fails, so
        // only the current and previous bucket pass.
        if (token != Token(source, nonce, bucket) || currentBucket - bucket > 1)
            return; // unsolvable: nothing is allocated and nothing is sent

        var existing = FindPeer(source);
        if (existing != null)
        {
            // Same nonce means our Accepted was lost, so it is resent without reseating; a new
            // nonce from a seated address replaces the old session.
            if (existing.Nonce == nonce) { SendAccepted(existing); return; }
            Drop(existing.Slot, "reconnected", notify: false);
        }

        // The payload follows the flags byte. When sealing was agreed, the client's public key leads
        // it and the rest must open under the derived cipher, so the admission callback sees only
        // payloads that have authenticated.
        if (packet.Length < offset + 25)
            return;
        byte flags = packet[offset + 24];
        var cipherBody = packet.Slice(offset + 25);
        PacketCipher? cipher = null;
        byte[] payload;
        if ((flags & 1) != 0)
        {
            // A sealed request is refused when this server has no key or the body cannot hold a
            // public key plus a tag.
            if (_sealKey is null || cipherBody.Length < PacketCipher.PublicKeySize + PacketCipher.Overhead)
                return;
            cipher = PacketCipher.Agree(_sealKey, cipherBody[..PacketCipher.PublicKeySize],
                nonce, true);
            if (cipher is null)
                return;
            var sealed_ = cipherBody[PacketCipher.PublicKeySize..];
            payload = new byte[sealed_.Length - PacketCipher.Overhead];
            if (!cipher.TryOpen(0, packet.Slice(offset, 24), sealed_, payload))
            {
                cipher.Dispose();
                return;
            }
        }
        else
            payload = cipherBody.ToArray();

        // The lowest free slot is taken, so slot numbers are reused after a drop.
        var free = Array.IndexOf(_peers, null);
        if (free < 0)
        {
            cipher?.Dispose();
            SendRejected(source, nonce, "server is full", now);
            return;
        }

        // The per-address cap counts only IP peers sharing the host, and a value of zero disables
        // it.
        if (_options.MaxClientsPerAddress > 0 && source.Kind == NetAddressKind.Ip
            && _byAddress.Keys.Count(a => a.Kind == NetAddressKind.Ip && a.Host == source.Host)
                >= _options.MaxClientsPerAddress)
        {
            cipher?.Dispose();
            SendRejected(source, nonce, "too many players from your address", now);
            return;
        }

        // With no admission callback every request that got this far is accepted with an empty
        // accept payload.
        var verdict = _options.Admit?.Invoke(new NetConnectRequest(source, payload, free))
            ?? NetAdmission.Accept();
        if (!verdict.IsAccepted)
        {
            cipher?.Dispose();

            // A refused admission is charged in full, so a flood of validly-tokened requests cannot
            // keep reaching the admission callback without limit.
            _requests.Charge(source, now, _options.RequestBurst);
            SendRejected(source, nonce, verdict.Reason, now);
            return;
        }

        // The low bit is forced on so a salt is never zero.
        var salt = (uint)(RandomNumberGenerator.GetInt32(int.MaxValue) | 1);
        var peer = new Peer(free, nonce, verdict.Payload,
            new NetConnection(_transport, source, _options.ProtocolId, salt, now, cipher)
                { Rate = _options.Rate });
        // Slot table and address map are written together; FindPeer and ClientCount rely on both
        // agreeing.
        _peers[free] = peer;
        _byAddress[source] = free;
        SendAccepted(peer);
        _events.Enqueue(new NetEvent(NetEventKind.Connected, free, default, string.Empty, payload));
    }

    private void SendAccepted(Peer peer)
    {
        const int offset = 5;
        int length = offset + 8 + 4 + 2 + peer.AcceptPayload.Length;
        // An accept payload too large for one datagram sends nothing, leaving the client to retry
        // and time out.
        if (length > _sendBuffer.Length)
            return;

        var packet = _sendBuffer.AsSpan(0, length);
        BinaryPrimitives.WriteUInt64LittleEndian(packet[offset..], peer.Nonce);
        BinaryPrimitives.WriteUInt32LittleEndian(packet[(offset + 8)..], peer.Connection.Salt);
        BinaryPrimitives.WriteUInt16LittleEndian(packet[(offset + 12)..], (ushort)peer.Slot);
        peer.AcceptPayload.CopyTo(packet[(offset + 14)..]);
        SendOutOfBand(peer.Connection.RemoteAddress, PacketKind.Accepted, packet);
    }

    private void SendRejected(NetAddress destination, ulong nonce, string reason, double now)
    {
        const int offset = 5;
        BinaryPrimitives.WriteUInt64LittleEndian(_sendBuffer.AsSpan(offset), nonce);
        int end = offset + 8 + PacketCodec.WriteString(_sendBuffer.AsSpan(offset + 8), reason);
        SendUnconnected(destination, PacketKind.Rejected, _sendBuffer.AsSpan(0, end), now);
    }

    // Everything a server sends before that source has proven it can receive is bounded here,
    // because those answers are the amplification surface.
    private void SendUnconnected(NetAddress destination, PacketKind kind, Span<byte> packet, double now)
    {
        // Accepted and Disconnect packets bypass this budget because they go only to addresses
        // that already answered a challenge.
        if (!_unconnectedBytes.TrySpend(now, packet.Length))
        {
            AnswersWithheld++;
            return;
        }
        SendOutOfBand(destination, kind, packet);
    }

    private void Drop(int slot, string reason, bool notify)
    {
        var peer = _peers[slot]!;
        if (notify)
        {
            // Repeated against loss, and carrying the client's salt so stale stragglers are ignored
            // instead of closing a later connection.
            int length = peer.Connection.WriteDisconnect(_sendBuffer, reason);
            for (int repeat = 0; repeat < 3; repeat++)
                SendOutOfBand(peer.Connection.RemoteAddress, PacketKind.Disconnect,
                    _sendBuffer.AsSpan(0, length));
        }

        // The slot is cleared before the event is queued, so a handler reacting to Disconnected
        // already sees it as free.
        _peers[slot] = null;
        _byAddress.Remove(peer.Connection.RemoteAddress);
        peer.Connection.Dispose();
        _events.Enqueue(new NetEvent(NetEventKind.Disconnected, slot, default, reason, null));
    }

    private Peer? FindPeer(NetAddress address) =>
        _byAddress.TryGetValue(address, out int slot) ? _peers[slot] : null;

    // The token proves the request arrived from an address willing to receive: it can be produced
    // only by reading this server's reply, so a source that follows no route back cannot obtain one.
    // Binding the nonce stops an observer of one exchange claiming the next.
    private ulong Token(NetAddress address, ulong nonce, ulong bucket)
    {
        // 19 bytes for the serialized address, then nonce and bucket, 35 bytes in all.
        Span<byte> buffer = stackalloc byte[19 + 8 + 8];
        address.WriteTo(buffer);
        BinaryPrimitives.WriteUInt64LittleEndian(buffer[19..], nonce);
        BinaryPrimitives.WriteUInt64LittleEndian(buffer[27..], bucket);
        return SipHash.Compute(_key0, _key1, buffer);
    }

    private void SendOutOfBand(NetAddress destination, PacketKind kind, Span<byte> packet)
    {
        PacketCodec.Seal(packet, kind, _options.ProtocolId);
        _transport.Send(destination, packet);
    }

    private sealed record Peer(int Slot, ulong Nonce, byte[] AcceptPayload, NetConnection Connection);
}
