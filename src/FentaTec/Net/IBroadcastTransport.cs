namespace FentaTec.Net;

/// <summary>
/// A transport that can reach every server on the local network at once. Applicable
/// only to a local transport: no broadcast crosses into the Internet.
/// </summary>
public interface IBroadcastTransport : INetTransport, IDisposable
{
    /// <summary>Sends <paramref name="datagram"/> to every machine listening on <paramref name="port"/>.</summary>
    /// <param name="port">The port to broadcast to.</param>
    /// <param name="datagram">One already-framed datagram.</param>
    void Broadcast(int port, ReadOnlySpan<byte> datagram);
}
