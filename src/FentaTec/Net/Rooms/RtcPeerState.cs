namespace FentaTec.Net.Rooms;

/// <summary>Where a peer's connection has got to.</summary>
public enum RtcPeerState
{
    /// <summary>Negotiating its transports; messages sent now queue up.</summary>
    Connecting,
    /// <summary>Connected, and able to send and receive messages.</summary>
    Open,
    /// <summary>Disconnected, or never connected to begin with.</summary>
    Closed
}
