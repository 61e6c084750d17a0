namespace FentaTec.Net;

/// <summary>Where a client's connection has got to.</summary>
public enum NetClientState : byte
{
    /// <summary>
    /// States run in the order a connection passes through them.
    /// </summary>
    Disconnected = 0,
    Requesting = 1,
    Responding = 2,
    Connected = 3
}
