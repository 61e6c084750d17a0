/*
 * Sends server-information requests tagged with a random 64-bit nonce and matches the responses
 * back to them. Query and QueryLocalNetwork build each request through Request, which records the
 * nonce and its send time in _sent. Update drains the transport and keeps only opened InfoResponse
 * packets whose leading nonce is still recorded. For each, it queues a NetServerInfo holding the
 * bytes after the nonce and the elapsed time as the ping. Callers call Update regularly, then
 * TryReceive to dequeue answers; nonces older than five seconds are dropped, so later replies to
 * them are ignored.
 */
using System.Buffers.Binary;
using System.Security.Cryptography;

namespace FentaTec.Net;

/// <summary>Sends server-information requests and collects the matching responses until disposed.</summary>
public sealed class NetQueryClient : IDisposable
{
    private const int RequestSize = 64;
    private const int HeaderSize = 5;
    private readonly INetTransport _transport;
    private readonly ulong _protocolId;
    private readonly byte[] _buffer;
    private readonly Dictionary<ulong, double> _sent = [];
    private readonly Queue<NetServerInfo> _answers = [];
    public NetQueryClient(INetTransport transport, ulong protocolId)
    {
        _transport = transport ?? throw new ArgumentNullException(nameof(transport));
        _protocolId = protocolId;
        // The receive buffer is at least 1200 bytes, even when the transport reports a smaller
        // maximum datagram size.
        _buffer = new byte[Math.Max(transport.MaxDatagramSize, 1200)];
    }
    public void Query(NetAddress server, double now) => _transport.Send(server, Request(now));
    /// <summary>
    /// Broadcasts the query on the local network, returning false if the transport
    /// does not support broadcasting.
    /// </summary>
    public bool QueryLocalNetwork(int port, double now)
    {
        if (_transport is not IBroadcastTransport broadcaster)
            return false;
        broadcaster.Broadcast(port, Request(now));
        return true;
    }
    public void Update(double now)
    {
        const int offset = HeaderSize;
        while (_transport.TryReceive(_buffer, out var source, out var length))
        {
            var packet = _buffer.AsSpan(0, length);
            // A response must hold at least 13 bytes: the 5-byte header plus the 8-byte nonce. A
            // query sent at 2.0 and answered at 2.25 gets a ping of 0.25.
            if (!PacketCodec.TryOpen(packet, _protocolId, out var kind) ||
                kind != PacketKind.InfoResponse || length < offset + sizeof(UInt64) ||
                !_sent.TryGetValue(BinaryPrimitives.ReadUInt64LittleEndian(packet[offset..]), out var sentAt))
            {
                continue;
            }
            _answers.Enqueue(new(source, packet[(offset + sizeof(UInt64))..].ToArray(), now - sentAt));
        }
        // Pruning runs after the receive loop, so a response read in this Update is still matched
        // before its nonce can expire.
        foreach (var item in _sent)
            if (now - item.Value > 5)
                _sent.Remove(item.Key);
    }
    public bool TryReceive(out NetServerInfo info) => _answers.TryDequeue(out info);

    private byte[] Request(double now)
    {
        var packet = new byte[RequestSize];
        // The nonce goes right after the header, and Seal is then called on the whole 64-byte
        // packet.
        var nonce = BinaryPrimitives.ReadUInt64LittleEndian(RandomNumberGenerator.GetBytes(sizeof(UInt64)));
        BinaryPrimitives.WriteUInt64LittleEndian(packet.AsSpan(HeaderSize), nonce);
        PacketCodec.Seal(packet, PacketKind.InfoRequest, _protocolId);
        _sent[nonce] = now;
        return packet;
    }
    public void Dispose() => _transport.Dispose();
}
