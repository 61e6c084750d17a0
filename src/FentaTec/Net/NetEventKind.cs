namespace FentaTec.Net;

/// <summary>What happened on a connection.</summary>
public enum NetEventKind : byte
{
    /// <summary>
    /// Explicit byte values for each event kind.
    /// </summary>
    Connected = 0,
    Disconnected = 1,
    Message = 2,
    Rejected = 3
}
