using System.Buffers.Binary;
using System.Security.Cryptography;

namespace FentaTec.Net;

/// <summary>Both halves of one connection.</summary>
public sealed class NetConnection : IDisposable
{
    // Without this a remote that has nothing to send is indistinguishable from one that has
    // stopped responding and times out.
    const double KeepAliveInterval = 0.1;
    /// <summary>
    /// A reliable record is not repeated until at least this long after its last send, however
    /// short the measured round trip is.
    /// </summary>
    const double MinimumResendDelay = 0.1;
    /// <summary>
    /// The budget never holds more than a quarter second of the rate, so after an idle spell at
    /// most that much goes out at once; at the default 262144 bytes per second that is 65536 bytes.
    /// </summary>
    const double BurstSeconds = 0.25;
    readonly INetTransport _transport;
    readonly ulong _protocolId;
    readonly PacketCipher? _cipher;
    /// <summary>
    /// Indexed by packet sequence. It keeps which reliable ids each sent packet carried, so one
    /// acknowledgement can mark all of them.
    /// </summary>
    readonly SequenceBuffer<SentPacket> _sent = new SequenceBuffer<SentPacket>(1024);
    /// <summary>
    /// Each sent sequence with its send time, oldest first, held until it is old enough to be
    /// scored as delivered or lost.
    /// </summary>
    readonly Queue<(ushort Sequence, double Time)> _lossWindow = new Queue<(ushort, double)>();
    public NetStatistics Statistics { get; } = new NetStatistics();
    /// <summary>
    /// One datagram of at most 1200 bytes, built in place; the first 5 bytes are filled by
    /// PacketCodec.Seal.
    /// </summary>
    readonly byte[] _packet = new byte[1200];
    /// <summary>
    /// Scratch space for the cipher, used both for the plaintext body before sealing and for an
    /// opened incoming packet.
    /// </summary>
    readonly byte[] _sealed = new byte[1200];
    ushort _latestReceived;
    bool _anyReceived;
    bool _ackOwed;

    /// <summary>
    /// Records which incoming sequences arrived, for duplicate rejection and for building the 32
    /// acknowledgement bits.
    /// </summary>
    readonly SequenceBuffer<bool> _received = new SequenceBuffer<bool>(1024);
    ushort _reliableNextId;
    ushort _reliableOldestUnacked;
    ushort _reliableExpected;
    readonly SequenceBuffer<OutgoingReliable> _reliableOut = new SequenceBuffer<OutgoingReliable>(1024);
    readonly Queue<OutgoingReliable> _reliableBacklog = new Queue<OutgoingReliable>();
    ushort _latestSequenced;
    bool _anySequenced;
    readonly SequenceBuffer<IncomingReliable> _reliableIn = new SequenceBuffer<IncomingReliable>(1024);
    readonly List<byte> _assembly = new List<byte>();
    readonly List<(NetChannel Channel, byte[] Data)> _unreliableOut = new List<(NetChannel, byte[])>();
    readonly List<ushort> _packetReliableIds = new List<ushort>();

    /// <summary>
    /// Starts at 1 and wraps at 65535; every comparison goes through SequenceMath, so wrapping is
    /// expected.
    /// </summary>
    ushort _sequence = 1;
    double _lastSendTime = double.NegativeInfinity;
    int _rate = 262144;
    double _budget;
    double _budgetAt;
    /// <summary>
    /// Also the nonce counter for sealing, so it rises on every packet sent and never reaches
    /// DisconnectCounter in practice.
    /// </summary>
    ulong _sendCounter;
    /// <summary>
    /// Highest counter opened so far, used to widen a 16-bit incoming sequence back into the full
    /// 64-bit counter.
    /// </summary>
    ulong _newestOpened;
    const ulong DisconnectCounter = ulong.MaxValue;
    /// <summary>
    /// The ack delay goes on the wire in tenths of milliseconds: 0.025 seconds is sent as 250, and
    /// anything past 6.5535 seconds is capped at 65535.
    /// </summary>
    const double AckDelayUnitsPerSecond = 10000;

    double _latestReceivedAt;

    internal NetConnection(INetTransport transport, NetAddress remote, ulong protocolId,
        uint salt, double now, PacketCipher? cipher = null)
    {
        _transport = transport;
        _protocolId = protocolId;
        _cipher = cipher;
        RemoteAddress = remote;
        Salt = salt;
        LastReceiveTime = now;
        _budgetAt = now;
        // A new connection starts with a full burst so its first flush is not held back.
        _budget = _rate * BurstSeconds;
    }

    /// <summary>Whether payloads are sealed. True only when both ends completed the exchange.</summary>
    public bool IsSealed => _cipher != null;
    public void Dispose() => _cipher?.Dispose();

    /// <summary>Current rate limit in bytes per second. Adjustable.</summary>
    public int Rate
    {
        get => _rate;
        // Values outside 4800 to 67108864 bytes per second are clamped rather than rejected.
        set => _rate = Math.Clamp(value, 4800, 67108864);
    }

    /// <summary>
    /// Choked either by the transport backlog or because the budget cannot cover one full 1200 byte
    /// datagram.
    /// </summary>
    public bool IsChokedAt(double now) => IsChoked || BudgetAt(now) < 1200;
    public NetAddress RemoteAddress { get; }

    /// <summary>When anything last arrived.</summary>
    public double LastReceiveTime { get; private set; }

    /// <summary>Set if a received message declared a length that runs past its own datagram, which
    /// means the stream is no longer trustworthy and the connection has to be torn down.</summary>
    public bool IsFaulted { get; private set; }

    /// <summary>How many reliable records this connection holds: unacknowledged and waiting to go
    /// out. Once the budget allows, these are retransmitted even while nothing new is being sent,
    /// which is what makes this reliable over a transport that itself is not.</summary>
    public int PendingReliableCount => SequenceMath.Distance(_reliableNextId, _reliableOldestUnacked) + _reliableBacklog.Count;
    /// <summary>
    /// Whether the connection has enough unsent data queued on it (here, buffered in the
    /// driver) that allowing it to build further would only delay everything behind it.
    /// </summary>
    /// <remarks>
    /// 2400 bytes.
    /// </remarks>
    public bool IsChoked => _transport.Backlog(RemoteAddress) > 2400;
    /// <summary>
    /// What is waiting inside the transport for this connection.
    /// </summary>
    public int Backlog => _transport.Backlog(RemoteAddress);
    internal uint Salt { get; }

    /// <summary>Channel binding for this connection. Empty when unsealed.</summary>
    public byte[] ChannelBinding => _cipher?.Binding ?? Array.Empty<byte>();

    /// <summary>
    /// Writes a disconnect notification. It is sealed once both ends hold keys, because an
    /// open one is the whole of the disconnect attack surface; unsealed it carries the salt
    /// and the reason in the clear.
    /// </summary>
    internal int WriteDisconnect(Span<byte> packet, string reason)
    {
        // The first 5 bytes are left for the packet header written by PacketCodec; the salt
        // follows at offset 5.
        int offset = 5;
        BinaryPrimitives.WriteUInt32LittleEndian(packet.Slice(offset), Salt);
        if (_cipher == null)
            return offset + 4 + PacketCodec.WriteString(packet.Slice(offset + 4), reason);

        // Sealed with a counter no payload reaches and bound to the salt, so a captured disconnect
        // cannot be opened onto any other connection.
        Span<byte> text = stackalloc byte[256];
        int length = PacketCodec.WriteString(text, reason);
        // The salt bytes are the associated data, and the output is the text plus a 16 byte tag.
        _cipher.Seal(DisconnectCounter, packet.Slice(offset, 4), text[..length],
            packet.Slice(offset + 4, length + 16));
        return offset + 4 + length + 16;
    }

    internal bool TryReadDisconnect(ReadOnlySpan<byte> packet, out string reason)
    {
        reason = string.Empty;
        int offset = 5;
        if (packet.Length < offset + 4
            || BinaryPrimitives.ReadUInt32LittleEndian(packet.Slice(offset)) != Salt)
            return false;
        ReadOnlySpan<byte> rest = packet.Slice(offset + 4);

        if (_cipher == null)
        {
            reason = PacketCodec.ReadString(rest);
            return true;
        }
        // A sealed reason is at most 256 bytes plus the tag, so anything longer cannot be genuine
        // and is refused before allocating.
        if (rest.Length < 16 || rest.Length > 256 + 16)
            return false;
        Span<byte> text = stackalloc byte[rest.Length - 16];
        if (!_cipher.TryOpen(DisconnectCounter, packet.Slice(offset, 4), rest, text))
            return false;
        reason = PacketCodec.ReadString(text);
        return true;
    }

    /// <summary>
    /// Queues a message for sending. Reliable messages larger than one packet are split
    /// across consecutive sends. Each fragment is self contained, so a fragment arriving
    /// without the one before it, or twice, cannot be mistaken for complete data.
    /// </summary>
    public void Send(NetChannel channel, ReadOnlySpan<byte> data)
    {
        if (channel == NetChannel.Reliable)
        {
            // 262144 bytes at 1024 per fragment is at most 256 fragments, well inside the 512 id
            // window.
            if (data.Length > 262144)
                throw new ArgumentException("A reliable message is at most 262144 bytes.", nameof(data));
            int offset = 0;
            // do-while so that an empty message still queues one fragment with More unset and is
            // delivered as an empty message.
            do
            {
                int length = Math.Min(1024, data.Length - offset);
                bool more = offset + length < data.Length;
                _reliableBacklog.Enqueue(new OutgoingReliable(data.Slice(offset, length).ToArray(), more));
                offset += length;
            } while (offset < data.Length);
            PromoteBacklog();
            return;
        }

        // These carry no record of their own, so a message larger than one has no way to be
        // reassembled and has to be refused at the point it is given.
        if (data.Length > 1157)
            throw new ArgumentException("An unreliable message is at most 1157 bytes.", nameof(data));
        _unreliableOut.Add((channel, data.ToArray()));
    }

    public void Flush(double now)
    {
        PromoteBacklog();
        CountLosses(now);
        _budget = BudgetAt(now);
        _budgetAt = now;
        bool keepAlive = now - _lastSendTime >= KeepAliveInterval;
        // After a packet has had this long to return without its records being acknowledged it
        // is sent again. It follows the measured round trip, with the jitter added so that a
        // delayed return is not read as loss.
        double resendDelay = Math.Max(MinimumResendDelay,
            Statistics.RoundTripTime * 1.25 + Statistics.RoundTripJitter * 2.0);
        int sent = 0;
        // Room for the 16 byte tag is reserved when sealed so the sealed datagram still fits in
        // 1200 bytes.
        int limit = _packet.Length - (_cipher == null ? 0 : 16);

        // Each datagram is filled until it is full rather than taking one queued message at a time.
        for (int datagrams = 0; datagrams < 32; datagrams++)
        {
            if (_budget < 1200)
            {
                // Out of budget: only an owed acknowledgement or a keep-alive still goes out, and
                // only as the first datagram of this flush.
                if (datagrams != 0 || !(_ackOwed || keepAlive))
                    break;

                _packetReliableIds.Clear();
                SendPacket(WritePayloadHeader(now), now);
                break;
            }

            int payloadStart = WritePayloadHeader(now);
            int offset = payloadStart;
            _packetReliableIds.Clear();

            // Reliable records still unacknowledged that have had time to come back are repeated
            // here, ahead of new data.
            for (ushort id = _reliableOldestUnacked; id != _reliableNextId; id++)
            {
                if (!_reliableOut.TryGet(id, out OutgoingReliable? record)
                    || record.Acked || now - record.LastSent < resendDelay)
                    continue;
                int size = 3 + VarIntSize(record.Data.Length) + record.Data.Length;
                // A record too large for the space left is skipped, not stopped at, so smaller
                // later ones can still fill the datagram.
                if (offset + size > limit)
                    continue;
                _packet[offset] = (byte)((byte)NetChannel.Reliable | (record.More ? 4 : 0));
                BinaryPrimitives.WriteUInt16LittleEndian(_packet.AsSpan(offset + 1), id);
                offset = WriteBody(offset + 3, record.Data);
                // Only a record that has been sent before counts as a resend; the first send still
                // has LastSent at negative infinity.
                if (record.LastSent > double.NegativeInfinity)
                    Statistics.CountResend();
                record.LastSent = now;
                _packetReliableIds.Add(id);
            }

            while (sent < _unreliableOut.Count)
            {
                (NetChannel channel, byte[] data) = _unreliableOut[sent];
                int size = 1 + VarIntSize(data.Length) + data.Length;
                if (offset + size > limit)
                    break;
                _packet[offset] = (byte)channel;
                offset = WriteBody(offset + 1, data);
                sent++;
            }
            if (offset == payloadStart && !_ackOwed && !keepAlive)
                break;
            SendPacket(offset, now);
            keepAlive = false;
            // An empty datagram is the last one: it went out only to acknowledge or keep alive,
            // and nothing queued remains.
            if (payloadStart == offset && sent >= _unreliableOut.Count)
                break;
        }
        // A message that did not fit is dropped rather than held forever, because one traffic
        // source with no limit of its own would otherwise reserve the whole budget for its backlog.
        Statistics.CountChoked(_unreliableOut.Count - sent);
        _unreliableOut.Clear();
    }

    double BudgetAt(double now) =>
        Math.Min(_budget + (now - _budgetAt) * _rate, _rate * BurstSeconds);

    internal void ReceivePayload(ReadOnlySpan<byte> packet, double now, List<NetMessage> output)
    {
        // Payload header: salt, sequence, ack, ack bits, ack delay.
        int offset = 5 + 4;
        // 19 is the fixed header: 5 codec bytes, 4 salt, 2 sequence, 2 ack, 4 ack bits, 2 ack
        // delay.
        if (packet.Length < 19)
            return;
        ushort sequence = BinaryPrimitives.ReadUInt16LittleEndian(packet.Slice(offset));
        ushort acknowledgement = BinaryPrimitives.ReadUInt16LittleEndian(packet.Slice(offset + 2));
        uint acknowledgementBits = BinaryPrimitives.ReadUInt32LittleEndian(packet.Slice(offset + 4));
        double ackDelay = BinaryPrimitives.ReadUInt16LittleEndian(packet.Slice(offset + 8)) / AckDelayUnitsPerSecond;

        // Duplicates and packets 512 or more behind the newest are dropped before any decryption
        // work is spent on them.
        if (_received.Contains(sequence) || (_anyReceived && SequenceMath.Distance(sequence, _latestReceived) <= -512))
            return;

        if (_cipher != null)
        {
            // Sealed: the 19 byte header stays in the clear, and what remains opens into the
            // packet every branch below assumes. A datagram that does not open is counted and
            // dropped rather than read.
            const int prefix = 19;
            ulong counter = PacketCipher.Extend(_newestOpened, sequence);
            if (!_cipher.TryOpen(counter, packet.Slice(5, prefix - 5), packet.Slice(prefix), _sealed.AsSpan(prefix)))
            {
                Statistics.CountUnopened();
                return;
            }
            packet.Slice(0, prefix).CopyTo(_sealed);
            // The tag is cut off so the opened packet has the length the loop below expects.
            packet = _sealed.AsSpan(0, packet.Length - 16);
            _newestOpened = Math.Max(_newestOpened, counter);
        }

        _received.Insert(sequence, true);

        if (!_anyReceived || SequenceMath.IsNewer(sequence, _latestReceived))
        {
            _latestReceived = sequence;
            _latestReceivedAt = now;
        }
        _anyReceived = true;
        _ackOwed = true;
        LastReceiveTime = now;
        Statistics.CountReceived(packet.Length, now);

        ReceiveAcks(acknowledgement, acknowledgementBits, ackDelay, now);

        // Sequenced data is only delivered from a packet newer than the last one that delivered
        // any, which gives latest-only delivery.
        bool fresh = !_anySequenced || SequenceMath.IsNewer(sequence, _latestSequenced);
        bool advanced = false;
        int cursor = 19;

        while (cursor < packet.Length)
        {
            byte control = packet[cursor++];
            NetChannel channel = (NetChannel)(control & 0x03);
            bool more = (control & 0x04) != 0;

            ushort id = 0;
            if (channel == NetChannel.Reliable)
            {
                if (cursor + 2 > packet.Length)
                {
                    IsFaulted = true;
                    return;
                }
                id = BinaryPrimitives.ReadUInt16LittleEndian(packet.Slice(cursor));
                cursor += 2;
            }

            // A length that runs past the datagram or a channel value of 3 faults the connection
            // rather than skipping the rest.
            if (!TryReadVarInt(packet, ref cursor, out int length) || length < 0 || cursor + length > packet.Length
                || (byte)channel > 2)
            {
                IsFaulted = true;
                return;
            }
            ReadOnlySpan<byte> body = packet.Slice(cursor, length);
            cursor += length;

            switch (channel)
            {
                case NetChannel.Unreliable:
                    output.Add(new NetMessage(channel, body.ToArray()));
                    break;

                case NetChannel.Sequenced:
                    if (fresh)
                    {
                        output.Add(new NetMessage(channel, body.ToArray()));
                        advanced = true;
                    }
                    break;

                case NetChannel.Reliable:
                    ReceiveReliable(id, more, body, output);
                    break;
            }
        }

        if (advanced)
        {
            _latestSequenced = sequence;
            _anySequenced = true;
        }
    }

    void ReceiveAcks(ushort ack, uint ackBits, double ackDelay, double now)
    {
        // Offset 0 is the ack sequence itself; offsets 1 to 32 follow the bits, bit 0 standing for
        // ack minus 1.
        for (int offset = 0; offset <= 32; offset++)
        {
            if (offset > 0 && (ackBits & (1u << (offset - 1))) == 0)
                continue;
            ushort sequence = (ushort)(ack - offset);
            if (!_sent.TryGet(sequence, out SentPacket? sent) || sent.Acked)
                continue;
            sent.Acked = true;

            // Only the newest packet carries the remote's own measurement of how long it sat
            // between receiving this and answering, so only it gives a trustworthy sample.
            if (offset == 0)
            {
                double sample = now - sent.Time;
                // The remote's holding time is taken off, but never by more than the sample
                // itself, so a sample is never negative.
                Statistics.AddRoundTripSample(Math.Max(0, sample - Math.Min(ackDelay, sample)));
            }

            foreach (ushort id in sent.ReliableIds)
                if (_reliableOut.TryGet(id, out OutgoingReliable? record))
                    record.Acked = true;
        }

        // The window cannot slide past what the remote has not yet confirmed, because doing so
        // would let a new record reuse an id that is still in flight.
        while (_reliableOldestUnacked != _reliableNextId
            && (!_reliableOut.TryGet(_reliableOldestUnacked, out OutgoingReliable? oldest) || oldest.Acked))
        {
            _reliableOut.Remove(_reliableOldestUnacked);
            _reliableOldestUnacked++;
        }
        PromoteBacklog();
    }

    void ReceiveReliable(ushort id, bool more, ReadOnlySpan<byte> data, List<NetMessage> output)
    {
        // Ids behind the next expected one were already delivered and are ignored, as are any
        // beyond the 1024 slot buffer.
        if (SequenceMath.Distance(id, _reliableExpected) < 0 || SequenceMath.Distance(id, _reliableExpected) >= 1024)
            return;

        if (!_reliableIn.Contains(id))
            _reliableIn.Insert(id, new IncomingReliable(data.ToArray(), more));

        // Delivery is strictly ordered, because reliable data here is a sequence of messages
        // and a later one assumes the earlier one has already been applied.
        while (_reliableIn.TryGet(_reliableExpected, out IncomingReliable fragment))
        {
            _reliableIn.Remove(_reliableExpected);
            _reliableExpected++;
            _assembly.AddRange(fragment.Data);
            // A run of fragments past 262144 bytes faults the connection, so the assembly buffer
            // stays bounded.
            if (_assembly.Count > 262144)
            {
                IsFaulted = true;
                _assembly.Clear();
                return;
            }

            if (!fragment.More)
            {
                output.Add(new NetMessage(NetChannel.Reliable, _assembly.ToArray()));
                _assembly.Clear();
            }
        }
    }

    void PromoteBacklog()
    {
        // At most 512 records are in flight, half the 1024 slot buffer, so ids that wrap cannot
        // clash with ones still held.
        while (_reliableBacklog.Count > 0 && SequenceMath.Distance(_reliableNextId, _reliableOldestUnacked) < 512)
        {
            _reliableOut.Insert(_reliableNextId, _reliableBacklog.Dequeue());
            _reliableNextId++;
        }
    }

    void CountLosses(double now)
    {
        // A packet is scored only after at least a second, or twice the round trip plus a burst
        // interval if longer, so a late acknowledgement still counts.
        double deadline = Math.Max(1, Statistics.RoundTripTime * 2 + BurstSeconds);
        while (_lossWindow.TryPeek(out (ushort Sequence, double Time) entry) && now - entry.Time > deadline)
        {
            _lossWindow.Dequeue();
            bool acked = _sent.TryGet(entry.Sequence, out SentPacket? sent) && sent.Acked;
            Statistics.AddLossSample(!acked);
        }
    }

    int WritePayloadHeader(double now)
    {
        // The 4-byte salt is what distinguishes the live instance of a connection from an
        // abandoned one.
        Span<byte> payload = _packet.AsSpan(5);
        BinaryPrimitives.WriteUInt32LittleEndian(payload, Salt);
        BinaryPrimitives.WriteUInt16LittleEndian(payload.Slice(4), _sequence);

        uint bits = 0;
        if (_anyReceived)
        {
            for (int offset = 1; offset <= 32; offset++)
                if (_received.Contains((ushort)(_latestReceived - offset)))
                    bits |= 1u << (offset - 1);
        }
        BinaryPrimitives.WriteUInt16LittleEndian(payload.Slice(6), _anyReceived ? _latestReceived : (ushort)0);
        BinaryPrimitives.WriteUInt32LittleEndian(payload.Slice(8), bits);

        double delay = _anyReceived ? now - _latestReceivedAt : 0;
        // Time since the newest receipt, so the remote can take it out of its round trip sample.
        BinaryPrimitives.WriteUInt16LittleEndian(payload.Slice(12), (ushort)Math.Clamp(delay * AckDelayUnitsPerSecond, 0, ushort.MaxValue));
        return 19;
    }

    int WriteBody(int offset, byte[] data)
    {
        offset = WriteVarInt(_packet, offset, data.Length);
        data.CopyTo(_packet, offset);
        return offset + data.Length;
    }

    void SendPacket(int length, double now)
    {
        _sendCounter++;
        if (_cipher != null)
        {
            const int prefix = 19;
            int bodyLength = length - prefix;
            _packet.AsSpan(prefix, bodyLength).CopyTo(_sealed);
            // The 14 header bytes after the codec prefix are authenticated but not encrypted, so
            // the receiver can read the sequence before opening.
            _cipher.Seal(_sendCounter, _packet.AsSpan(5, 14), _sealed.AsSpan(0, bodyLength),
                _packet.AsSpan(prefix, bodyLength + 16));
            length += 16;
        }
        PacketCodec.Seal(_packet.AsSpan(0, length), PacketKind.Payload, _protocolId);
        _transport.Send(RemoteAddress, _packet.AsSpan(0, length));
        _budget -= length;
        _sent.Insert(_sequence, new SentPacket(now, _packetReliableIds.ToArray()));
        _lossWindow.Enqueue((_sequence, now));
        Statistics.CountSent(length, now);
        _sequence++;
        _ackOwed = false;
        _lastSendTime = now;
    }

    /// <summary>
    /// Seven bits per byte: values under 128 take 1 byte, 1024 takes 2, 262144 takes 3.
    /// </summary>
    static int VarIntSize(int value)
    {
        int size = 1;
        for (uint rest = (uint)value; rest >= 0x80; rest >>= 7)
            size++;
        return size;
    }

    static int WriteVarInt(byte[] buffer, int offset, int value)
    {
        uint rest = (uint)value;
        for (; rest >= 0x80; rest >>= 7)
            buffer[offset++] = (byte)(rest | 0x80);
        buffer[offset++] = (byte)rest;
        return offset;
    }

    static bool TryReadVarInt(ReadOnlySpan<byte> buffer, ref int offset, out int value)
    {
        uint result = 0;
        // At most four bytes, 28 bits, are read; a longer or truncated varint fails.
        for (int shift = 0; shift < 28 && offset < buffer.Length; shift += 7)
        {
            byte b = buffer[offset++];
            result |= ((uint)b & 0x7f) << shift;
            if ((b & 0x80) == 0)
            {
                value = (int)result;
                return true;
            }
        }
        value = 0;
        return false;
    }

    sealed class SentPacket
    {
        public SentPacket(double time, ushort[] reliableIds)
        {
            Time = time;
            ReliableIds = reliableIds;
        }

        public double Time { get; }
        public ushort[] ReliableIds { get; }
        public bool Acked { get; set; }
    }

    sealed class OutgoingReliable
    {
        public OutgoingReliable(byte[] data, bool more)
        {
            Data = data;
            More = more;
            LastSent = double.NegativeInfinity;
        }

        public byte[] Data { get; }
        public bool More { get; }
        public double LastSent { get; set; }
        public bool Acked { get; set; }
    }

    readonly record struct IncomingReliable(byte[] Data, bool More);
}
