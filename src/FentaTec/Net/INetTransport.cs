namespace FentaTec.Net;

/// <summary>
/// The path every datagram FentaTec sends and receives takes. Everything above it is the same whatever the path
/// underneath is.
/// </summary>
public interface INetTransport : IDisposable
{
    NetAddress LocalAddress { get; }

    /// <summary>
    /// The largest datagram this transport carries. FentaTec stays under what a path carries without fragmenting,
    /// because one lost fragment loses the whole datagram.
    /// </summary>
    int MaxDatagramSize { get; }

    /// <summary>
    /// Hand a datagram to the network. Best-effort and unacknowledged: a path down, an endpoint full, and a datagram
    /// dropped as too large are the same answer, which is silence.
    /// </summary>
    void Send(NetAddress destination, ReadOnlySpan<byte> datagram);

    /// <summary>
    /// Take whatever has arrived, if anything; false if not. Never blocks.
    /// </summary>
    bool TryReceive(Span<byte> buffer, out NetAddress source, out int length);

    /// <summary>
    /// Datagrams this transport holds for a destination. A transport that holds none answers zero.
    /// </summary>
    int Backlog(NetAddress destination) => 0;

    /// <summary>
    /// Whether this transport encrypts what it carries. False unless a transport says otherwise.
    /// </summary>
    bool IsEncrypted => false;
}
