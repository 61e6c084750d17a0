using System.Buffers.Binary;
using System.Security.Cryptography;

namespace FentaTec.Net;

/// <summary>A party's side of a connection.</summary>
public enum NetClientState : byte
{
    /// <summary>No connection attempt is pending.</summary>
    Disconnected,
    /// <summary>A connection request is in flight.</summary>
    Requesting,
    /// <summary>A challenge was answered and the server's verdict is pending.</summary>
    Responding,
    /// <summary>Connected.</summary>
    Connected,
}

/// <summary>
/// Connects to a <see cref="NetServer"/> and carries one connection. What arrives is queued
/// as events and read through <see cref="TryReceive"/>.
/// </summary>
public sealed class NetClient : IDisposable
{
    private readonly INetTransport _transport;
    private readonly ulong _protocolId;
    private readonly byte[] _receiveBuffer;
    private readonly byte[] _sendBuffer = new byte[1200];
    private const double HandshakeResendInterval = 0.25;

    /// <summary>The reason given when an accepted connection falls silent.</summary>
    public const string TimedOutReason = "timed out";

    // The connect call's payload, re-sent with each challenge response.
    private byte[] _connectPayload = Array.Empty<byte>();
    private NetAddress _server;
    private ulong _nonce;
    private byte[] _challenge = Array.Empty<byte>();
    private double _attemptStarted;
    private double _lastHandshakeSend;
    private readonly ushort _protocolVersion;
    
    // The client's half of sealing: its key, then the shared key once the
    // server has answered with its own public key.
    private ECDiffieHellman? _sealKey;
    private PacketCipher? _cipher;
    /// <summary>Whether to seal the connection. Sent in the request, so it must be set before <see cref="Connect"/>.</summary>
    public bool Seal { get; set; } = true;
    private readonly Queue<NetEvent> _events = new();
    private readonly List<NetMessage> _messages = new();

    /// <summary>Creates a client on <paramref name="transport"/>.</summary>
    public NetClient(INetTransport transport, ulong protocolId, ushort protocolVersion = 0)
    {
        _transport = transport ?? throw new ArgumentNullException(nameof(transport));
        _protocolId = protocolId;
        _protocolVersion = protocolVersion;
        _receiveBuffer = new byte[Math.Max(transport.MaxDatagramSize, 1200)];
    }

    /// <summary>Where the client is in the handshake.</summary>
    public NetClientState State { get; private set; }

    /// <summary>The open connection, or <see langword="null"/> until the server accepts.</summary>
    public NetConnection? Connection { get; private set; }

    /// <summary>The slot the server granted, or <c>-1</c>.</summary>
    public int Slot { get; private set; } = -1;

    /// <summary>How long an attempt, or an accepted connection's silence, may last.</summary>
    public double Timeout { get; set; } = 10.0;

    /// <summary>The outbound rate, in bytes a second, given to the connection once accepted.</summary>
    public int Rate { get; set; } = 0x40000;

    /// <summary>
    /// Starts connecting. Any existing connection ends. The answer arrives through
    /// <see cref="Update"/>.
    /// </summary>
    /// <param name="server">The server's address.</param>
    /// <param name="payload">Free bytes sent with the request, readable by the server before it answers; keep them small.</param>
    /// <param name="now">The connection clock, in seconds.</param>
    public void Connect(NetAddress server, ReadOnlySpan<byte> payload, double now)
    {
        // 900 leaves room for the sealed response's header, key and tag within the 1200-byte send
        // buffer.
        if (payload.Length > 900)
            throw new ArgumentException("A join payload is at most 900 bytes.", nameof(payload));
        // Ending the old connection first queues its Disconnected event and sends its disconnect
        // before the new attempt's state overwrites the server address.
        if (State != NetClientState.Disconnected)
            Disconnect("reconnecting", now);

        _server = server;
        _connectPayload = payload.ToArray();
        Span<byte> nonce = stackalloc byte[8];
        RandomNumberGenerator.Fill(nonce);
        _nonce = BinaryPrimitives.ReadUInt64LittleEndian(nonce);
        // Keys from a previous attempt are dropped so a stale cipher is never paired with the new
        // nonce.
        ForgetKeys();
        // A key only where sealing is wanted and the transport does not already seal.
        if (Seal && !_transport.IsEncrypted && PacketCipher.IsSupported)
            _sealKey = PacketCipher.CreateKey();
        _attemptStarted = now;
        // Negative infinity makes the first Update send the request at once instead of waiting a
        // resend interval.
        _lastHandshakeSend = double.NegativeInfinity;
        State = NetClientState.Requesting;
    }

    /// <summary>Drives the attempt and reads the connection. Call once each frame.</summary>
    public void Update(double now)
    {
        while (_transport.TryReceive(_receiveBuffer, out var from, out int length))
        {
            // Datagrams from any address but the server are dropped unread, which also covers a
            // transport shared with other traffic.
            if (from != _server) continue;
            var datagram = ((ReadOnlySpan<byte>)_receiveBuffer).Slice(0, length);
            if (PacketCodec.TryOpen(datagram, _protocolId, out var kind))
                Handle(kind, datagram, now);
        }

        switch (State)
        {
            case NetClientState.Requesting or NetClientState.Responding:
                // Timeout counts from Connect, not from the last reply, so a server that keeps
                // challenging without accepting still ends the attempt.
                if (now - _attemptStarted > Timeout)
                {
                    State = NetClientState.Disconnected;
                    _events.Enqueue(new NetEvent(NetEventKind.Rejected, -1,
                        new NetMessage(), "no response from server", null));
                    return;
                }
                // Handshake packets travel out of band without retransmission, so the current step
                // is re-sent every 0.25 seconds until an answer changes the state.
                if (now - _lastHandshakeSend >= HandshakeResendInterval)
                    SendHandshake(now);
                break;
            case NetClientState.Connected:
                // Silence is measured from the connection's last received packet; sending alone
                // does not keep it alive.
                if (Connection is { } connection && now - connection.LastReceiveTime > Timeout)
                    EndConnection(TimedOutReason);
                break;
        }
    }

    /// <summary>Returns the next event, or <see langword="false"/>.</summary>
    public bool TryReceive(out NetEvent netEvent) => _events.TryDequeue(out netEvent);

    /// <summary>Queues <paramref name="data"/> on the connection.</summary>
    public void Send(NetChannel channel, ReadOnlySpan<byte> data) => Connection?.Send(channel, data);

    /// <summary>Sends packets the channels have ready.</summary>
    public void Flush(double now) => Connection?.Flush(now);

    /// <summary>
    /// Disconnects from the server. The reason is sent a few times, since it is the last
    /// chance to tell the other end why. When not connected, only the attempt ends.
    /// </summary>
    public void Disconnect(string reason, double now)
    {
        if (State == NetClientState.Connected)
        {
            int written = Connection!.WriteDisconnect(_sendBuffer, reason);
            // Three copies because out-of-band packets are not acknowledged; the other end may
            // still miss all of them and fall back on its own timeout.
            for (int i = 0; i < 3; i++)
                SendOutOfBand(PacketKind.Disconnect, _sendBuffer.AsSpan(0, written));
            EndConnection(reason);
        }
        else State = NetClientState.Disconnected;
    }

    /// <inheritdoc/>
    /// <remarks>
    /// Disconnects on a 0.0 clock.
    /// </remarks>
    public void Dispose()
    {
        // The reason is written and sent before the transport is disposed, so the ordering here
        // matters.
        Disconnect("client closed", 0.0);
        ForgetKeys();
        _transport.Dispose();
    }

    private void Handle(PacketKind kind, ReadOnlySpan<byte> packet, double now)
    {
        // Every packet starts with a 5-byte header written by PacketCodec.Seal; offsets below
        // count from there.
        int header = 5;
        switch (kind)
        {
            // The challenge must echo this attempt's nonce, so an old reply reaching past a
            // reconnect is ignored.
            case PacketKind.Challenge when State == NetClientState.Requesting
                && packet.Length >= header + 24 && BinaryPrimitives.ReadUInt64LittleEndian(packet[header..]) == _nonce:
                _challenge = packet.Slice(header, 24).ToArray();
                // A cipher from an earlier challenge is replaced.
                _cipher?.Dispose();
                _cipher = null;
                // Only if the server offered sealing; otherwise the connection stays in the clear.
                if (_sealKey != null && packet.Length >= header + 24 + 65)
                {
                    _cipher = PacketCipher.Agree(_sealKey, packet.Slice(header + 24, 65), _nonce, server: false);
                    // The state stays Requesting, so the resend timer keeps sending requests and a
                    // later valid challenge can still go through, until Timeout ends the attempt.
                    if (_cipher == null) return; // a public key that agrees to nothing
                }
                State = NetClientState.Responding;
                SendHandshake(now);
                break;

            case PacketKind.Accepted when (State == NetClientState.Requesting || State == NetClientState.Responding)
                && packet.Length >= header + 14 && BinaryPrimitives.ReadUInt64LittleEndian(packet[header..]) == _nonce:
                uint salt = BinaryPrimitives.ReadUInt32LittleEndian(packet.Slice(header + 8));
                Slot = BinaryPrimitives.ReadUInt16LittleEndian(packet.Slice(header + 12));
                Connection = new NetConnection(
                    _transport,
                    _server,
                    _protocolId,
                    salt,
                    now,
                    _cipher) { Rate = Rate };
                // Cleared so that ForgetKeys on a later Connect or Dispose does not dispose a
                // cipher the connection still uses.
                _cipher = null; // owned by the connection now
                _sealKey?.Dispose();
                _sealKey = null;
                State = NetClientState.Connected;
                _events.Enqueue(new NetEvent(NetEventKind.Connected, Slot, new NetMessage(), string.Empty,
                    packet.Slice(header + 14).ToArray()));
                break;

            case PacketKind.Rejected when (State == NetClientState.Requesting || State == NetClientState.Responding)
                && packet.Length >= header + 8 && BinaryPrimitives.ReadUInt64LittleEndian(packet[header..]) == _nonce:
                State = NetClientState.Disconnected;
                _events.Enqueue(new NetEvent(NetEventKind.Rejected, -1, new NetMessage(),
                    PacketCodec.ReadString(packet.Slice(header + 8)), null));
                break;

            case PacketKind.Payload when State == NetClientState.Connected:
                var connection = Connection;
                // The salt check drops payloads from an earlier connection to the same server; 14
                // bytes is the least the shown check lets through to the connection.
                if (connection == null || packet.Length < header + 14 || BinaryPrimitives.ReadUInt32LittleEndian(packet[header..]) != connection.Salt)
                    break;
                _messages.Clear();
                connection.ReceivePayload(packet, now, _messages);
                foreach (var message in _messages)
                    _events.Enqueue(new NetEvent(NetEventKind.Message, Slot, message, string.Empty, null));
                // A broken stream is ended rather than thrown, so the game sees a drop like any other.
                if (connection.IsFaulted) Disconnect("protocol error", now);
                break;

            case PacketKind.Disconnect when State == NetClientState.Connected:
                var c = Connection;
                if (c != null && c.TryReadDisconnect(packet, out string conReason))
                    EndConnection(conReason);
                break;
        }
    }

    private void SendHandshake(double now)
    {
        _lastHandshakeSend = now;
        int header = 5;
        if (State == NetClientState.Requesting)
        {
            // The request carries the nonce, the protocol version and whether this client
            // holds a sealing key.
            var request = _sendBuffer.AsSpan(0, 256);
            // Clearing matters because the buffer is shared and the request is sent at its full
            // 256 bytes, padded with zeros after the flag byte.
            request.Clear();
            BinaryPrimitives.WriteUInt64LittleEndian(request.Slice(header), _nonce);
            BinaryPrimitives.WriteUInt16LittleEndian(request.Slice(header + 8), _protocolVersion);
            // This flag tells the server whether to include its public key in the challenge.
            request[header + 10] = _sealKey is null ? (byte)0 : (byte)1;
            SendOutOfBand(PacketKind.ConnectionRequest, request);
        }
        else
        {
            // The response echoes the challenge. With a cipher, the client's public key follows
            // and the connect payload is sealed; without one, the payload is sent as it is.
            bool isSealed = _cipher != null;
            int keyWidth = isSealed ? 65 : 0;
            int tag = isSealed ? 16 : 0;
            // The response is header, challenge, a seal flag byte, then either the plain payload
            // or the 65-byte public key followed by the sealed payload and its 16-byte tag. With
            // the 900-byte payload cap this is at most 5 + 24 + 1 + 65 + 900 + 16 = 1011 bytes,
            // inside the 1200-byte send buffer.
            var response = _sendBuffer.AsSpan(0, header + 24 + 1 + keyWidth + _connectPayload.Length + tag);
            _challenge.CopyTo(response.Slice(header));
            response[header + 24] = isSealed ? (byte)1 : (byte)0;
            if (!isSealed)
                _connectPayload.CopyTo(response.Slice(header + 25));
            else
            {
                PacketCipher.WritePublicKey(_sealKey!, response.Slice(header + 25));
                // Nonce zero and the challenge as associated data bind the sealed payload to this
                // challenge; the connection takes the cipher later, so this is its only use before
                // acceptance.
                _cipher!.Seal(0UL, _challenge, _connectPayload, response.Slice(header + 25 + keyWidth));
            }
            SendOutOfBand(PacketKind.ChallengeResponse, response);
        }
    }

    private void ForgetKeys()
    {
        _cipher?.Dispose();
        _cipher = null;
        _sealKey?.Dispose();
        _sealKey = null;
    }

    private void EndConnection(string reason)
    {
        State = NetClientState.Disconnected;
        Connection?.Dispose();
        Connection = null;
        Slot = -1;
        // Slot is -1 in the event because the slot no longer belongs to this client.
        _events.Enqueue(new NetEvent(NetEventKind.Disconnected, -1, new NetMessage(), reason, null));
    }

    private void SendOutOfBand(PacketKind kind, Span<byte> packet)
    {
        PacketCodec.Seal(packet, kind, _protocolId);
        _transport.Send(_server, packet);
    }
}
