namespace FentaTec.Net.Rooms;

/// <summary>Creates a peer, which is the embedder's one hook into this transport: the platform has the peer implementations, the library has the signalling.</summary>
public interface IRtcPeerFactory
{
    /// <summary>One peer, negotiating with the host if <paramref name="offerer"/>.</summary>
    /// <param name="iceServers">The STUN and TURN servers to use, in the order given.</param>
    /// <param name="offerer">Whether this peer initiates the negotiation.</param>
    IRtcPeer Create(IReadOnlyList<IceServer> iceServers, bool offerer);
}
